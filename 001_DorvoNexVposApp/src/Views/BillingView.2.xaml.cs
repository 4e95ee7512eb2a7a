using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using DorvoNex.Vpos.App.Models;
using DorvoNex.Vpos.App.ViewModels;

namespace DorvoNex.Vpos.App.Views;

public partial class BillingView : UserControl
{
    private BillingViewModel? _dataContext;

    public BillingView()
    {
        InitializeComponent();
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // Read the current context here, because the change handler is only hooked while attached,
        // so a context set earlier or during detachment would otherwise be missed.
        if (DataContext is BillingViewModel vm)
        {
            _dataContext = vm;
        }
        DataContextChanged += OnDataContextChanged;
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeDetachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        DataContextChanged -= OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        _dataContext = DataContext as BillingViewModel;
    }

    private async void OnDecreaseTapped(object? sender, TappedEventArgs e)
    {
        await UpdateItemQuantity(sender, -1);
    }

    private async void OnIncreaseTapped(object? sender, TappedEventArgs e)
    {
        await UpdateItemQuantity(sender, 1);
    }

    private async Task UpdateItemQuantity(object? sender, int delta)
    {
        // The tapped border inherits its row's CartItem as DataContext; taps are ignored until a
        // BillingViewModel is known.
        if (sender is Control control &&
            control.DataContext is CartItem item &&
            _dataContext is not null)
        {
            var newQty = item.Quantity + delta;
            // Decreasing stops at 1, so only the remove button takes an item out.
            if (newQty < 1) newQty = 1;
            await _dataContext.UpdateQuantityCommand.ExecuteAsync(new { Item = item, Quantity = newQty });
        }
    }
}
