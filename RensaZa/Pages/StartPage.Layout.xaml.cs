/*
 * Builds the start page in code: a swipeable layout with a header, a cover image, and rows of
 * action buttons pinned to the bottom, whose visibility comes from bindings.
 */
using RensaZa.Utils.Converter;
using Microsoft.Maui.Layouts;
using Customisation = RensaZa.Model.Customisation;
using Header = RensaZa.Views.Header;
using ImageButton = RensaZa.Views.ImageButton;
using LazyImage = RensaZa.Views.LazyImage;
using GestureAbsoluteLayout = MR.Gestures.AbsoluteLayout;

namespace RensaZa.Pages
{
    public partial class StartPage : PageBase
    {
        /// <summary>
        /// buttonSpacer is created first because the row style and the buttons-layout margin bind
        /// to its height; it is added last, so it sits below all rows.
        /// </summary>
        private void InitializeComponent()
        {
            var commandConverter = new CommandConverter();
            var boolAndConverter = new BoolAndConverter();
            var isTanTypeConverter = new IsTanTypeConverter();

            var buttonSpacer = new BoxView();

            Page = this;
            ButtonSpacer = buttonSpacer;

            //================== Resources ==================

            var actionButtonStyle = new Style(typeof(VisualElement))
            {
                Setters =
                {
                    new Setter { Property = VisualElement.HeightRequestProperty, Value = ActionButtonSize },
                    new Setter { Property = VisualElement.WidthRequestProperty, Value = ActionButtonSize }
                }
            };

            var businessHoursStyle = new Style(typeof(Frame))
            {
                Setters =
                {
                    new Setter
                    {
                        Property = VisualElement.IsVisibleProperty,
                        Value = new MultiBinding
                        {
                            Converter = boolAndConverter,
                            Bindings =
                            {
                                new Binding("AuthenticationManager.CurrentCustomisation.BusinessHours",
                                    converter: commandConverter,
                                    converterParameter: (Func<string, bool>)IsNotNullOrWhitespace)
                                {
                                    FallbackValue = "true",
                                    TargetNullValue = "true"
                                },
                                new Binding("ContactDetailsVisible")
                            }
                        }
                    }
                }
            };

            var actionButtonRow = new Style(typeof(FlexLayout))
            {
                Setters =
                {
                    new Setter { Property = FlexLayout.DirectionProperty, Value = FlexDirection.Row },
                    new Setter { Property = FlexLayout.JustifyContentProperty, Value = FlexJustify.SpaceBetween },
                    new Setter
                    {
                        Property = View.MarginProperty,
                        Value = new Binding("HeightRequest",
                            converter: commandConverter,
                            converterParameter: (Func<double, Thickness>)GetTopMargin,
                            source: buttonSpacer)
                    }
                }
            };

            Resources = new ResourceDictionary
            {
                { "CommandConverter", commandConverter },
                { "BoolAndConverter", boolAndConverter },
                { "IsTanTypeConverter", isTanTypeConverter },
                { "ActionButtonStyle", actionButtonStyle },
                { "BusinessHoursStyle", businessHoursStyle },
                { "ActionButtonRow", actionButtonRow }
            };

            ImageButton CreateActionButton(string source, EventHandler<EventArgs> clicked)
            {
                var button = new ImageButton { Style = actionButtonStyle };
                button.SetValue(Image.SourceProperty, ImageSource.FromFile(source));
                button.Clicked += clicked;
                return button;
            }

            //================== Page ==================

            SetValue(PageBase.ApplyWindowInsetsProperty, false);

            // Busy while the page or the sign-in is busy.
            SetBinding(IsBusyProperty, new MultiBinding
            {
                Converter = commandConverter,
                ConverterParameter = (Func<object[], bool>)(values => values.Any(value => value is true)),
                Bindings =
                {
                    new Binding("AuthenticationManager.IsBusy", BindingMode.OneWay),
                    new Binding("IsPageBusy", BindingMode.OneWay)
                }
            });

            var pageLayout = new GestureAbsoluteLayout();
            pageLayout.Swiped += PageSwiped;
            pageLayout.SetBinding(VisualElement.BackgroundColorProperty,
                new Binding("HeadlineColor", source: Customisation.Default));
            pageLayout.SetBinding(Microsoft.Maui.Controls.Layout.PaddingProperty,
                new Binding("WindowInsetsProvider.Insets.Top",
                    converter: commandConverter,
                    converterParameter: (Func<double, Thickness>)GetTopMargin));

            //================== Header ==================

            var header = new Header { BackgroundColor = Colors.Transparent };
            header.SetValue(Header.HasBackProperty, false);
            header.LongPressing += HeadlineLongPressing;
            header.Swiped += PageSwiped;
            header.SetBinding(Header.TextProperty,
                new Binding("AuthenticationManager.CurrentCustomisation.Headline", BindingMode.OneWay)
                {
                    FallbackValue = Customisation.DefaultHeadline,
                    TargetNullValue = Customisation.DefaultHeadline
                });
            pageLayout.Children.Add(header);

            //================== Cover ==================

            var cover = new LazyImage { Margin = new Thickness(0, 40, 0, 0) };
            AbsoluteLayout.SetLayoutBounds(cover, new Rect(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(cover, AbsoluteLayoutFlags.SizeProportional);
            cover.SetValue(Image.AspectProperty, Aspect.AspectFill);
            cover.SetBinding(LazyImage.LazySourceProperty,
                new Binding("AuthenticationManager.CurrentCustomisation.Cover", BindingMode.OneWay,
                    commandConverter, (Func<ImageSource, ImageSource>)GetFallbackCover));
            pageLayout.Children.Add(cover);

            //================== Buttons ==================

            var buttonsLayout = new FlexLayout
            {
                Direction = FlexDirection.Column,
                JustifyContent = FlexJustify.SpaceBetween,
                HorizontalOptions = LayoutOptions.Center,
                MaximumWidthRequest = 600
            };
            AbsoluteLayout.SetLayoutBounds(buttonsLayout, new Rect(0, 1, 1, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutFlags(buttonsLayout,
                AbsoluteLayoutFlags.PositionProportional | AbsoluteLayoutFlags.WidthProportional);
            buttonsLayout.SetBinding(View.MarginProperty, new MultiBinding
            {
                Converter = commandConverter,
                ConverterParameter = (Func<object[], Thickness>)GetButtonsLayoutMargin,
                Bindings =
                {
                    new Binding("HeightRequest", source: buttonSpacer),
                    new Binding("WindowInsetsProvider.Insets.Bottom")
                }
            });

            // Business hours
            var businessHoursLabel = new Label
            {
                TextColor = Colors.Black,
                HorizontalTextAlignment = TextAlignment.Center
            };
            businessHoursLabel.SetBinding(Label.TextProperty,
                new Binding("AuthenticationManager.CurrentCustomisation.BusinessHours")
                {
                    FallbackValue = "",
                    TargetNullValue = ""
                });

            var businessHoursFrame = new Frame
            {
                Background = Brush.White,
                CornerRadius = 8,
                BorderColor = Colors.Black,
                HasShadow = false,
                Style = businessHoursStyle,
                Content = businessHoursLabel
            };
            buttonsLayout.Children.Add(businessHoursFrame);

            // Contact details
            var contactButtons = new FlexLayout { Style = actionButtonRow };
            contactButtons.Children.Add(CreateActionButton("btn_anruf.png", PhoneNumberClicked));
            contactButtons.Children.Add(CreateActionButton("btn_sms.png", MessageNumberClicked));
            contactButtons.Children.Add(CreateActionButton("btn_email.png", EmailClicked));
            contactButtons.Children.Add(CreateActionButton("btn_training_grounds.png", TrainingGroundsClicked));

            var contactButtonsRow = new StackLayout();
            contactButtonsRow.SetBinding(VisualElement.IsVisibleProperty, new Binding("ContactDetailsVisible"));
            contactButtonsRow.Children.Add(contactButtons);
            buttonsLayout.Children.Add(contactButtonsRow);

            // Links
            var addressButton = new ImageButton { Style = actionButtonStyle };
            addressButton.SetBinding(Image.SourceProperty,
                new Binding("AuthenticationManager.CurrentCustomisation",
                    converter: commandConverter,
                    converterParameter: (Func<Customisation, string>)GetAddressButtonIcon));
            addressButton.Clicked += AddressClicked;

            var linkButtons = new FlexLayout { Style = actionButtonRow };
            linkButtons.Children.Add(CreateActionButton("btn_homepage.png", HomepageClicked));
            linkButtons.Children.Add(CreateActionButton("btn_facebook.png", FacebookClicked));
            linkButtons.Children.Add(CreateActionButton("btn_instagram.png", InstagramClicked));
            linkButtons.Children.Add(addressButton);

            var linkButtonsRow = new StackLayout();
            linkButtonsRow.SetBinding(VisualElement.IsVisibleProperty, new Binding("ContactDetailsVisible"));
            linkButtonsRow.Children.Add(linkButtons);
            buttonsLayout.Children.Add(linkButtonsRow);

            // Member functions
            var drivingRecordsButton = CreateActionButton("btn_fahrtenbuch.png", DrivingRecordsClicked);
            AbsoluteLayout.SetLayoutBounds(drivingRecordsButton,
                new Rect(0, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutFlags(drivingRecordsButton, AbsoluteLayoutFlags.PositionProportional);

            var recordingIndicator = new ImageButton
            {
                HeightRequest = 24,
                WidthRequest = 24,
                VerticalOptions = LayoutOptions.End,
                HorizontalOptions = LayoutOptions.End
            };
            AbsoluteLayout.SetLayoutBounds(recordingIndicator,
                new Rect(0, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutFlags(recordingIndicator, AbsoluteLayoutFlags.PositionProportional);
            recordingIndicator.Clicked += DrivingRecordsClicked;
            recordingIndicator.SetBinding(VisualElement.IsVisibleProperty, new Binding("TrackRecorder.IsRecording"));
            recordingIndicator.SetValue(Image.SourceProperty, ImageSource.FromFile("fab_recording.png"));

            var drivingRecordsLayout = new AbsoluteLayout();
            drivingRecordsLayout.Children.Add(drivingRecordsButton);
            drivingRecordsLayout.Children.Add(recordingIndicator);

            var memberButtons = new FlexLayout { Style = actionButtonRow };
            memberButtons.SetBinding(VisualElement.IsVisibleProperty,
                new Binding("AuthenticationManager.CredentialAvailable"));
            memberButtons.Children.Add(CreateActionButton("btn_vortrag.png", QrIdClicked));
            memberButtons.Children.Add(CreateActionButton("btn_feedback.png", RatingClicked));
            memberButtons.Children.Add(CreateActionButton("btn_ausbildung.png", TrainingClicked));
            memberButtons.Children.Add(drivingRecordsLayout);

            var memberButtonsRow = new StackLayout();
            memberButtonsRow.Children.Add(memberButtons);
            buttonsLayout.Children.Add(memberButtonsRow);

            // General functions
            var infoButton = CreateActionButton("btn_info.png", InfoClicked);
            infoButton.LongPressing += InfoLongPressing;

            var scanButton = CreateActionButton("btn_scan.png", ScanClicked);
            scanButton.HorizontalOptions = LayoutOptions.Center;

            var messagesButton = CreateActionButton("btn_nachrichten.png", MessagesClicked);
            messagesButton.SetBinding(VisualElement.IsVisibleProperty,
                new Binding("AuthenticationManager.CurrentCredential",
                    converter: isTanTypeConverter,
                    converterParameter: "ced"));

            var generalButtons = new FlexLayout { Style = actionButtonRow };
            generalButtons.Children.Add(infoButton);
            generalButtons.Children.Add(scanButton);
            generalButtons.Children.Add(messagesButton);
            generalButtons.Children.Add(CreateActionButton("btn_start.png", StartClicked));

            var generalButtonsRow = new StackLayout();
            generalButtonsRow.Children.Add(generalButtons);
            buttonsLayout.Children.Add(generalButtonsRow);

            // Spacer
            buttonSpacer.SetBinding(VisualElement.HeightRequestProperty,
                new Binding("Window.Width",
                    converter: commandConverter,
                    converterParameter: (Func<double, double>)GetButtonGridMargin,
                    source: this));
            buttonsLayout.Children.Add(buttonSpacer);

            pageLayout.Children.Add(buttonsLayout);

            Content = pageLayout;
        }
    }
}
