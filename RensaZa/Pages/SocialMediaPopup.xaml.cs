/*
 * A popup that serves as its own binding context and keeps the StartPage it was opened from.
 */
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls.Xaml;

namespace RensaZa.Pages;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class SocialMediaPopup : Popup
{
    private readonly StartPage _parentPage;
    public SocialMediaPopup(StartPage parentPage)
    {
        // Set before InitializeComponent so that XAML bindings resolve against the popup.
        BindingContext = this;
        InitializeComponent();
        _parentPage = parentPage;
    }
}
