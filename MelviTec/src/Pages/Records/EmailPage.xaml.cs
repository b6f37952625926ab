/*
 * Shows the email records page, building its controls from markup and binding them to the given
 * page model.
 */
using MelviTec.Models;
using MelviTec.PageModels;
using MelviTec.Services;
using CommunityToolkit.Mvvm.Input;

namespace MelviTec.Pages.Records
{
    public partial class EmailPage : ContentPage
    {
        public EmailPage(EmailPageModel model)
        {
            InitializeComponent();
            BindingContext = model;
        }
    }
}
