/*
 * Code-behind that forwards every UI event to one MainViewModel, which is also the window's
 * DataContext, so bindings and handlers share the same state. Login is the one place where view
 * input is read directly. Row and list handlers recover their item from the clicked element's
 * DataContext. The rules and connections panels are shown and hidden purely in the view, without
 * touching the view model.
 */
using System.Windows;
using System.Windows.Input;
using XboardVpn.ViewModels;

namespace XboardVpn;

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm = new();

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _vm;
        // Hooking Disconnect to Closed means the view model is told to tear down its connection
        // whenever the window goes away, however it was closed.
        Closed += (_, _) => _vm.Disconnect();
    }

    private async void OnLogin(object sender, RoutedEventArgs e)
    {
        // The password comes straight from the PasswordBox control rather than a bound property.
        // URL and email are trimmed, so " a@b " arrives as "a@b", but the password is passed
        // exactly as typed.
        await _vm.LoginAsync(_vm.PanelUrl.Trim(), _vm.Email.Trim(), PasswordBox.Password);
    }

    private async void OnConnect(object sender, RoutedEventArgs e) => await _vm.ConnectAsync();
    private void OnDisconnect(object sender, RoutedEventArgs e) => _vm.Disconnect();
    private async void OnRefresh(object sender, RoutedEventArgs e) => await _vm.RefreshSubscriptionAsync();
    private async void OnUrlTest(object sender, RoutedEventArgs e) => await _vm.UrlTestAsync();
    private void OnLogout(object sender, RoutedEventArgs e) => _vm.Logout();

    private void OnOpenRules(object sender, RoutedEventArgs e) => RulesPanel.Visibility = Visibility.Visible;
    private void OnCloseRules(object sender, RoutedEventArgs e) => RulesPanel.Visibility = Visibility.Collapsed;

    private async void OnAddRule(object sender, RoutedEventArgs e)
    {
        await _vm.AddProxyRuleAsync(RuleInput.Text);
        // The input box is cleared only after the add call has completed.
        RuleInput.Text = "";
    }

    private async void OnRemoveRule(object sender, RoutedEventArgs e)
    {
        // Remove buttons sit inside templated list items whose DataContext is the rule string
        // itself. Any other sender or context is silently ignored.
        if (sender is FrameworkElement fe && fe.DataContext is string rule)
            await _vm.RemoveProxyRuleAsync(rule);
    }

    private async void OnAddDirectRule(object sender, RoutedEventArgs e)
    {
        await _vm.AddDirectRuleAsync(DirectRuleInput.Text);
        DirectRuleInput.Text = "";
    }

    private async void OnRemoveDirectRule(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is string rule)
            await _vm.RemoveDirectRuleAsync(rule);
    }

    private void OnOpenConnections(object sender, MouseButtonEventArgs e)
        => ConnectionsPanel.Visibility = Visibility.Visible;
    private void OnCloseConnections(object sender, RoutedEventArgs e)
        => ConnectionsPanel.Visibility = Visibility.Collapsed;

    private async void OnSmartMode(object sender, RoutedEventArgs e)
        => await _vm.SetProxyModeAsync(Vpn.ProxyMode.Smart);
    private async void OnGlobalMode(object sender, RoutedEventArgs e)
        => await _vm.SetProxyModeAsync(Vpn.ProxyMode.Global);

    private void OnToggleRegion(object sender, MouseButtonEventArgs e)
    {
        // Expanding or collapsing a region flips the flag on the row object itself; no view-model
        // method is involved.
        if (sender is FrameworkElement fe && fe.DataContext is RegionSection section)
            section.IsExpanded = !section.IsExpanded;
    }

    private async void OnSelectNode(object sender, MouseButtonEventArgs e)
    {
        // The row carries both its group tag and its own tag, and selection needs both.
        if (sender is FrameworkElement fe && fe.DataContext is NodeRow node)
            await _vm.SelectNodeAsync(node.GroupTag, node.Tag);
    }
}
