using Avalonia.Media;

namespace DorvoNex.Vpos.App.Views;

public partial class LoginView
{
}
