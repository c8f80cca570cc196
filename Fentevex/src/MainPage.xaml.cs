/*
 * A page whose content is built from its XAML markup.
 */
namespace Fentevex;

public partial class MainPage : ContentPage
{
    public MainPage()
    {
        InitializeComponent();
    }
}
