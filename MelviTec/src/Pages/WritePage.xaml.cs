/*
 * Code-behind for a page that lists payload records as tappable views and shows a notification
 * after each write attempt. The constructor binds the page model and rebuilds the record stack
 * whenever the model raises a change for PayloadRecords. It also subscribes to AlertMessage
 * through the weak messenger, which picks one of three notifications. Each record becomes a Border
 * whose tap runs the model's navigate command.
 */
using MelviTec.Models;
using MelviTec.PageModels;
using CommunityToolkit.Maui.Markup;
using CommunityToolkit.Mvvm.Messaging;

namespace MelviTec.Pages;

public partial class WritePage : ContentPage
{
    private readonly WritePageModel _pageModel;

    public WritePage(WritePageModel model)
    {
        InitializeComponent();
        BindingContext = model;   
        _pageModel = model;
        // Only a PayloadRecords change notification triggers a rebuild, and the constructor does
        // not build the stack itself.
        model.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(WritePageModel.PayloadRecords)) BuildLoadRecordsStack();
        };
     
        // The page is registered as the recipient, so the handler runs for each AlertMessage sent
        // while the registration lasts.
        WeakReferenceMessenger.Default.Register<AlertMessage>(this, async (r, m) =>
        {
            if (m.isWriteSuccessful)
            {
                successNotification.Show();
            }
            else
            {
                // Failure messages of length 42 or less show failedNotification, and longer ones
                // show failedNotification2; for example, 42 picks the first and 43 the second.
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

    /// <summary>
    /// Builds the dynamic UI stack from the current PayloadRecords list.
    /// </summary>
    public void BuildLoadRecordsStack()
    {
        // Clearing first keeps repeated rebuilds from stacking duplicate views; an empty
        // PayloadRecords list leaves the stack empty.
        RecordsStackLayout.Children.Clear();

        // Views are added in list order, so the stack matches the order of PayloadRecords.
        foreach (var record in _pageModel.PayloadRecords)
        {
            RecordsStackLayout.Children.Add(BuildLoadRecordView(record));
        }
    }
    /// <summary>
    /// DataTemplate for records 
    /// </summary>
    private View BuildLoadRecordView(PayloadRecord record) =>
		new Border
		{
            BindingContext = record,
            GestureRecognizers =
            {
                new TapGestureRecognizer
                {
                    // The tapped record itself is passed to the command as its parameter.
                    Command = _pageModel.NavigateToPayloadRecordCommand,
                    CommandParameter = record
                }
            },
            Content = new HorizontalStackLayout()
            {
                Spacing = (double)App.Current.Resources["LayoutSpacing"],
                Children =
                {
                    new Label()
                    {
                        // The Bind getters read from the record because the Border's
                        // BindingContext flows down to these child labels.
                        Padding = new Thickness(0,4,0,0),
                        FontFamily = "FluentUI",
                        FontSize = 40
                    }
                    .Bind(
						Label.TextProperty,
						getter: (PayloadRecord m) => m.Icon),

                	new VerticalStackLayout
                	{
                   	     Children =
                   	     {
                        	 new Label
                        	 {
                            	 FontSize = 24,
                            	 Style = (Style)App.Current.Resources["HeaderLabelStyle"],
                        	 }
                        	 .Bind(
                            	 Label.TextProperty,
                            	 getter: (PayloadRecord m) => m.Type),
						
                	
                        	new Label
                        	{
                            	Style = (Style)App.Current.Resources["ContentLabelStyle2"],
                        	}
                        	.Bind(
                            	Label.TextProperty,
                            	getter: (PayloadRecord m) => m.Payload)
                     }

                }
            }
        }
    };
}
