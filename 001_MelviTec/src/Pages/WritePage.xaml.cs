using MelviTec.PageModels;
using CommunityToolkit.Mvvm.Messaging;

namespace MelviTec.Pages;

public partial class WritePage : ContentPage
{
    public WritePage(WritePageModel model)
    {
        InitializeComponent();
        BindingContext = model;   
     
        // The weak messenger holds this page weakly, so registering here does not keep the page
        // alive.
        WeakReferenceMessenger.Default.Register<AlertMessage>(this, async (r, m) =>
        {
            if (m.isWriteSuccessful)
            {
                successNotification.Show();
            }
            else
            {
                // A message of 42 or fewer in length shows the general write failure; anything
                // longer shows the second failure notification, which the screen uses for content
                // too large.
                if(m.messageLength <= 42)
                {
                    failedNotification.Show();
                }
                else
                {
                    failedNotification2.Show();
                }
            }
        });

    }

} 
