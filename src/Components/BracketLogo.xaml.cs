/*
 * Draws a logo made of a text wordmark between two square brackets, with every dimension scaled
 * from one font size. Five dependency properties share one change callback, and each change
 * rebuilds the bracket geometry and restyles the wordmark from scratch. The named parts
 * LeftBracket, RightBracket and Wordmark come from the XAML markup, so the constructor builds
 * once, after InitializeComponent has created them. An accent brush falls back to an application
 * resource, and then to a fixed color.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace QuataLix.Components
{
    public sealed partial class BracketLogo : UserControl
    {
        /// <summary>
        /// Each fraction is a multiple of Size; at the default 22 this gives a 2.2 stroke,
        /// 25.08-high and 7.04-wide brackets, and a 3.52 gap on each side of the text.
        /// </summary>
        private const double BracketStrokeFraction = 0.10;
        private const double GapFraction = 0.16;
        private const double BracketHeightFraction = 1.14;
        private const double BracketWidthFraction = 0.32;
        /// <summary>
        /// Letter tracking in em units, turned into CharacterSpacing units by EmToCharacterSpacing.
        /// </summary>
        private const double TrackingEm = -0.03;

        /// <summary>
        /// All five properties route to OnVisualChanged, so any change redraws the whole logo
        /// rather than patching one part.
        /// </summary>
        public static readonly DependencyProperty SizeProperty =
            DependencyProperty.Register(nameof(Size), typeof(double), typeof(BracketLogo),
                new PropertyMetadata(22.0, OnVisualChanged));

        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register(nameof(Text), typeof(string), typeof(BracketLogo),
                new PropertyMetadata("lannetec", OnVisualChanged));

        public static readonly DependencyProperty AccentProperty =
            DependencyProperty.Register(nameof(Accent), typeof(Brush), typeof(BracketLogo),
                new PropertyMetadata(null, OnVisualChanged));

        public static readonly DependencyProperty WordmarkForegroundProperty =
            DependencyProperty.Register(nameof(WordmarkForeground), typeof(Brush), typeof(BracketLogo),
                new PropertyMetadata(null, OnVisualChanged));

        public static readonly DependencyProperty WordmarkWeightProperty =
            DependencyProperty.Register(nameof(WordmarkWeight), typeof(Windows.UI.Text.FontWeight), typeof(BracketLogo),
                new PropertyMetadata(Microsoft.UI.Text.FontWeights.SemiBold, OnVisualChanged));

        /// <summary>
        /// Default values do not raise the change callback, so without this Rebuild call the parts
        /// would stay unstyled until a property was set.
        /// </summary>
        public BracketLogo()
        {
            InitializeComponent();
            Rebuild();
        }

        public double Size
        {
            get => (double)GetValue(SizeProperty);
            set => SetValue(SizeProperty, value);
        }

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public Brush? Accent
        {
            get => (Brush?)GetValue(AccentProperty);
            set => SetValue(AccentProperty, value);
        }

        public Brush? WordmarkForeground
        {
            get => (Brush?)GetValue(WordmarkForegroundProperty);
            set => SetValue(WordmarkForegroundProperty, value);
        }

        public Windows.UI.Text.FontWeight WordmarkWeight
        {
            get => (Windows.UI.Text.FontWeight)GetValue(WordmarkWeightProperty);
            set => SetValue(WordmarkWeightProperty, value);
        }

        private static void OnVisualChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((BracketLogo)d).Rebuild();
        }

        private void Rebuild()
        {
            var fontSize = Size;
            var stroke = fontSize * BracketStrokeFraction;
            var bracketHeight = fontSize * BracketHeightFraction;
            var bracketWidth = fontSize * BracketWidthFraction;

            // A set Accent wins; otherwise the application resource is used if it holds a Brush,
            // else a new solid brush.
            var actualAccent = Accent
                ?? ResolveBrush("LannetecPrimaryBrush", Windows.UI.Color.FromArgb(255, 16, 185, 129));

            ConfigureBracket(LeftBracket, isLeft: true, sw: stroke, H: bracketHeight, W: bracketWidth, accent: actualAccent);
            ConfigureBracket(RightBracket, isLeft: false, sw: stroke, H: bracketHeight, W: bracketWidth, accent: actualAccent);

            Wordmark.Text = Text;
            Wordmark.FontSize = fontSize;
            Wordmark.FontWeight = WordmarkWeight;
            // When WordmarkForeground is null, the TextBlock keeps its existing or inherited
            // foreground.
            if (WordmarkForeground is not null)
                Wordmark.Foreground = WordmarkForeground;
            Wordmark.CharacterSpacing = EmToCharacterSpacing(TrackingEm);
            Wordmark.FontFamily = ResolveFontFamily();

            var gap = fontSize * GapFraction;
            Wordmark.Margin = new Thickness(gap, 0, gap, 0);
        }

        /// <summary>
        /// Builds an open three-segment path: the left bracket starts top-right, runs left, down,
        /// then right; the right bracket mirrors it.
        /// </summary>
        private static void ConfigureBracket(Path path, bool isLeft, double sw,
            double H, double W, Brush accent)
        {
            // A stroke is centered on its geometry, so pulling every point in by half the stroke
            // keeps the drawn line inside the W by H box; with W 7.04, H 25.08 and stroke 2.2, the
            // left bracket starts at (5.94, 1.1).
            var inset = sw / 2.0;

            // IsFilled is false so only the outline is painted, not the area the segments enclose.
            var fig = new PathFigure { IsClosed = false, IsFilled = false };

            if (isLeft)
            {
                fig.StartPoint = new Windows.Foundation.Point(W - inset, inset);
                fig.Segments.Add(new LineSegment { Point = new Windows.Foundation.Point(inset, inset) });
                fig.Segments.Add(new LineSegment { Point = new Windows.Foundation.Point(inset, H - inset) });
                fig.Segments.Add(new LineSegment { Point = new Windows.Foundation.Point(W - inset, H - inset) });
            }
            else
            {
                fig.StartPoint = new Windows.Foundation.Point(inset, inset);
                fig.Segments.Add(new LineSegment { Point = new Windows.Foundation.Point(W - inset, inset) });
                fig.Segments.Add(new LineSegment { Point = new Windows.Foundation.Point(W - inset, H - inset) });
                fig.Segments.Add(new LineSegment { Point = new Windows.Foundation.Point(inset, H - inset) });
            }

            var geometry = new PathGeometry();
            geometry.Figures.Add(fig);
            path.Data = geometry;

            path.Stroke = accent;
            path.StrokeThickness = sw;
            // An explicit size makes layout reserve exactly the bracket box, independent of the
            // stroke.
            path.Width = W;
            path.Height = H;
        }

        /// <summary>
        /// The cast truncates toward zero instead of rounding.
        /// </summary>
        private static int EmToCharacterSpacing(double em)
        {
            // CharacterSpacing expects thousandths of an em
            return (int)(em * 1000.0);
        }

        private Brush ResolveBrush(string key, Windows.UI.Color fallback)
        {
            // A key whose value is not a Brush is treated the same as a missing key.
            if (Application.Current.Resources.TryGetValue(key, out var brush))
            {
                if (brush is Brush b) return b;
            }
            return new SolidColorBrush(fallback);
        }

        private Microsoft.UI.Xaml.Media.FontFamily ResolveFontFamily()
        {
            // The ms-appx URI points at a font file packaged with the app, and the part after #
            // selects the family name inside that file.
            return new Microsoft.UI.Xaml.Media.FontFamily("ms-appx:///Fonts/IBMPlexSans-SemiBold.ttf#IBM Plex Sans");
        }
    }
}
