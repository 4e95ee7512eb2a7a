/*
 * Code-behind for the login view: the constructor only loads the controls declared in its XAML
 * markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorvoNex.Vpos.App.ViewModels;

namespace DorvoNex.Vpos.App.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        this.InitializeComponent();
    }
}
