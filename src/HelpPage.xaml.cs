/*
 * Builds a help screen with a website link and a row of four social-media buttons, then colours
 * every element from the shared Theme values. The constructor must run InitializeComponent first,
 * because BuildSocials and ApplyTheme write to the named controls it creates. Every outside link,
 * from the website tap or a social button, goes through Open, which hands the address to the
 * platform launcher.
 */
namespace TuneBitsApp
{
    public partial class HelpPage : ContentPage
    {
        const string LinkedIn = "https://www.linkedin.com/company/radiostudio";
        const string YouTube  = "https://www.youtube.com/@radiostudio";
        const string Instagram = "https://www.instagram.com/radiostudio/";
        const string TikTok   = "https://www.tiktok.com/@radiostudio";
        const string Site     = "https://www.radiostudio.example";

        public HelpPage()
        {
            InitializeComponent();
            BuildSocials();
            ApplyTheme();
        }

        /// <summary>
        /// Pops this page off the navigation stack, returning to whichever page pushed it.
        /// </summary>
        async void OnBack(object sender, EventArgs e)    => await Navigation.PopAsync();
        async void OnWebsite(object sender, EventArgs e) => await Open(Site);

        /// <summary>
        /// Any exception from the launcher is caught and dropped, so a failed launch leaves the
        /// user on this page with no error shown.
        /// </summary>
        static async Task Open(string url)
        {
            try
            {
                await Microsoft.Maui.ApplicationModel.Launcher.OpenAsync(url);
            }
            catch { }
        }

        void BuildSocials()
        {
            // Clearing first means a repeat call rebuilds the row instead of appending a second
            // set of four buttons.
            Socials.Children.Clear();
            Socials.Children.Add(SocialButton(SocialIcon.Instagram, Instagram));
            Socials.Children.Add(SocialButton(SocialIcon.TikTok,   TikTok));
            Socials.Children.Add(SocialButton(SocialIcon.YouTube,  YouTube));
            Socials.Children.Add(SocialButton(SocialIcon.LinkedIn, LinkedIn));
        }

        /// <summary>
        /// Returns a 52-unit round button above a caption of the enum name. For example, LinkedIn
        /// gives "in" at size 16 with the caption "LinkedIn", while the other kinds use a single
        /// symbol at size 22.
        /// </summary>
        View SocialButton(SocialIcon kind, string url)
        {
            var glyph = new Label
            {
                Text = kind switch
                {
                    SocialIcon.Instagram => "◉",
                    SocialIcon.TikTok    => "♪",
                    SocialIcon.YouTube   => "▶",
                    SocialIcon.LinkedIn  => "in",
                    _                    => "?",
                },
                FontSize   = kind == SocialIcon.LinkedIn ? 16 : 22,
                FontAttributes = FontAttributes.Bold,
                TextColor  = Colors.White,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions   = LayoutOptions.Center,
            };
            var circle = new Border
            {
                WidthRequest  = 52,
                HeightRequest = 52,
                BackgroundColor = Theme.Accent,
                StrokeThickness = 0,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 26 },
                Content = glyph,
            };
            var tap = new TapGestureRecognizer();
            // The lambda captures url, so each button opens its own address.
            tap.Tapped += async (_, _) => await Open(url);
            circle.GestureRecognizers.Add(tap);

            var caption = new Label
            {
                Text = kind.ToString(),
                FontSize = 10,
                TextColor = Theme.TextMuted,
                HorizontalOptions = LayoutOptions.Center,
            };
            return new VerticalStackLayout { Spacing = 4, Children = { circle, caption } };
        }

        void ApplyTheme()
        {
            BackgroundColor           = Theme.Background;
            RootGrid.BackgroundColor  = Theme.Background;
            Footer.BackgroundColor    = Theme.Background;
            FooterRule.Color          = Theme.SurfaceLight;

            BackBtn.TextColor  = Theme.Text;
            TitleLabel.TextColor = Theme.Text;

            // The five header labels take the main text colour and the body labels take the muted
            // one.
            foreach (var l in new[] { Welcome, Intro, StartHeader, Steps, ScenesHeader, ScenesText, OwnHeader, Own, RulesHeader, Rules })
                l.TextColor = l == Welcome || l == StartHeader || l == ScenesHeader || l == OwnHeader || l == RulesHeader
                    ? Theme.Text
                    : Theme.TextMuted;

            Website.TextColor = Theme.Accent;
            Motto.TextColor   = Theme.Text;
            Disclaimer.TextColor = Theme.DimText;

            PoweredLabel.TextColor = Theme.DimText;

            Welcome.TextColor = Theme.Text;
        }

        enum SocialIcon { Instagram, TikTok, YouTube, LinkedIn }
    }
}
