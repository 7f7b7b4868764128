/*
 * Shows the saved scenes as tappable cards, each listing its station, a lead speaker and any
 * speakers that listen along, with a delete button. Scenes are loaded from SceneStore when the
 * page is built and again whenever it appears. Render rebuilds every card from _scenes. Taps and
 * the add button open SceneEditPage, and a confirmed delete saves the shortened list back.
 */
namespace TuneBitsApp
{
    public partial class ScenesPage : ContentPage
    {
        /// <summary>
        /// Not readonly because OnAppearing replaces it with a fresh load from SceneStore.
        /// </summary>
        private List<Scene> _scenes;
        /// <summary>
        /// Speakers and stations are kept as given and handed unchanged to each SceneEditPage;
        /// NameOf looks speaker MAC addresses up in _speakers.
        /// </summary>
        private readonly List<Speaker> _speakers;
        private readonly List<Station> _stations;

        public ScenesPage(List<Speaker> speakers, List<Station> stations)
        {
            InitializeComponent();
            _speakers = speakers;
            _stations = stations;
            _scenes = SceneStore.Load();
            ApplyTheme();
            Render();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            _scenes = SceneStore.Load();   // re-read after editing a scene
            // Theme colors are read again here, so values changed while the page was hidden show
            // on return.
            ApplyTheme();
            Render();
        }

        private void Render()
        {
            // Every render throws away all cards and builds them anew, so no stale row survives a
            // reload or deletion.
            ScenesList.Children.Clear();
            if (_scenes.Count == 0)
            {
                ScenesList.Children.Add(new Label { Text = "Nog geen scenes.", FontSize = 13, TextColor = Theme.TextMuted });
                return;
            }
            foreach (var sc in _scenes)
                ScenesList.Children.Add(BuildSceneRow(sc));
        }

        /// <summary>
        /// A scene with no members or a blank station URL is shown as empty with an edit hint;
        /// otherwise Members[0] is the lead room, so three members give the lead name, the
        /// "Luisteren mee:" header and two indented names.
        /// </summary>
        private View BuildSceneRow(Scene sc)
        {
            var title = new Label { Text = sc.Name, FontSize = 15, FontAttributes = FontAttributes.Bold, TextColor = Theme.Text };

            // Info: station line and the rooms that play along
            var info = new VerticalStackLayout { Spacing = 3 };
            info.Children.Add(title);
            if (sc.Members.Count == 0 || string.IsNullOrWhiteSpace(sc.StationUrl))
            {
                info.Children.Add(new Label { Text = "leeg - tik om te bewerken", FontSize = 12, TextColor = Theme.DimText });
            }
            else
            {
                info.Children.Add(new Label { Text = sc.StationName, FontSize = 13, TextColor = Theme.TextMuted });
                var first = sc.Members[0];
                info.Children.Add(new Label
                {
                    Text = NameOf(first.SpeakerMac),
                    FontSize = 13,
                    TextColor = Theme.Text
                });
                if (sc.Members.Count > 1)
                {
                    info.Children.Add(new Label { Text = "Luisteren mee:", FontSize = 12, TextColor = Theme.TextMuted, Margin = new Thickness(0, 3, 0, 0) });
                    foreach (var m in sc.Members.Skip(1))
                        info.Children.Add(new Label
                        {
                            Text = "  " + NameOf(m.SpeakerMac),
                            FontSize = 13,
                            TextColor = Theme.Text
                        });
                }
            }

            // Delete
            var del = new Button
            {
                Text = "✖",
                FontSize = 13,
                WidthRequest = 40,
                HeightRequest = 36,
                Padding = 0,
                BackgroundColor = Colors.Transparent,
                TextColor = Theme.Error,
                VerticalOptions = LayoutOptions.Start
            };
            // The lambda captures this row's sc, so each button deletes its own scene.
            del.Clicked += async (_, _) => await ConfirmDelete(sc);

            var g = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 4
            };
            Grid.SetColumn(info, 0);
            Grid.SetColumn(del, 1);
            g.Children.Add(info);
            g.Children.Add(del);

            var card = new Border
            {
                BackgroundColor = Theme.Surface,
                Stroke = Theme.Border,
                StrokeThickness = 1,
                Padding = new Thickness(14, 10),
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
                Content = g
            };
            // tap (buiten de ✖) opent het bewerken
            var tap = new TapGestureRecognizer();
            // The edit page receives the tapped scene object itself; the list seen afterwards
            // comes from the store reload in OnAppearing.
            tap.Tapped += async (_, _) => await Navigation.PushAsync(new SceneEditPage(sc, _speakers, _stations));
            card.GestureRecognizers.Add(tap);
            return card;
        }

        /// <summary>
        /// Returns the name of the first speaker whose Mac equals the address, or "?" when no known
        /// speaker matches.
        /// </summary>
        private string NameOf(string mac) =>
            _speakers.FirstOrDefault(s => s.Mac == mac)?.Name ?? "?";

        private async Task ConfirmDelete(Scene sc)
        {
            bool ok = await DisplayAlert("Scene verwijderen",
                                         $"'{sc.Name}' verwijderen?", "Verwijderen", "Annuleer");
            if (!ok) return;
            // Only this row's scene is removed, even when another scene shares its name.
            _scenes.Remove(sc);
            // The whole remaining list is written back, not just the removal.
            SceneStore.Save(_scenes);
            Render();
        }

        private async void OnAdd(object sender, EventArgs e)
        {
            // The new scene is not added to _scenes here; it only shows up if a later
            // SceneStore.Load returns it.
            var fresh = new Scene("", "", "", new List<SceneMember>());
            await Navigation.PushAsync(new SceneEditPage(fresh, _speakers, _stations));
        }

        private async void OnBack(object sender, EventArgs e) => await Navigation.PopAsync();

        /// <summary>
        /// Runs from the constructor and OnAppearing, setting colors on the controls named in the
        /// page's XAML.
        /// </summary>
        private void ApplyTheme()
        {
            BackgroundColor = Theme.Background;
            RootGrid.BackgroundColor = Theme.Background;
            Footer.BackgroundColor = Theme.Background;
            FooterRule.Color = Theme.SurfaceLight;
            BackBtn.TextColor = Theme.Text;
            TitleLabel.TextColor = Theme.Text;
            Intro.TextColor = Theme.TextMuted;
            PoweredLabel.TextColor = Theme.DimText;
            AddBtn.BackgroundColor = Theme.Surface;
            AddBtn.TextColor = Theme.Text;
            AddBtn.BorderColor = Theme.Border;
            AddBtn.BorderWidth = 1;
        }
    }
}
