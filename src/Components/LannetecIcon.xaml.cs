/*
 * Draws a scalable icon whose tile, bracket strokes and core fill are recoloured from dependency
 * properties, with an optional pulsing core. Size resizes the Viewbox, Light and Flat rebuild the
 * brushes through ApplyColors, and Live starts or stops the pulse through ApplyLive. The _loaded
 * flag, set by Loaded and cleared by Unloaded, gates the animation. Loading reapplies colours and
 * the pulse, and unloading stops the storyboard held in _pulse.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using Windows.UI;

namespace QuataLix.Components
{
    public sealed partial class LannetecIcon : UserControl
    {
        /// <summary>
        /// Fixed palette. Light selects Ink brackets, an E700 core and a Paper tile. Otherwise the
        /// brackets are white, the core is E400 and the tile is Ink.
        /// </summary>
        private static readonly Color Ink = Color.FromArgb(255, 20, 21, 26);
        private static readonly Color Paper = Color.FromArgb(255, 241, 242, 244);
        private static readonly Color E400 = Color.FromArgb(255, 52, 211, 153);
        private static readonly Color E700 = Color.FromArgb(255, 4, 120, 87);

        /// <summary>
        /// Size defaults to 96 and only resizes the Viewbox. Light and Flat share one callback that
        /// rebuilds every brush. Live restarts or stops the pulse.
        /// </summary>
        public static readonly DependencyProperty SizeProperty =
            DependencyProperty.Register(nameof(Size), typeof(double), typeof(LannetecIcon),
                new PropertyMetadata(96d, OnSizeChanged));
        public static readonly DependencyProperty LightProperty =
            DependencyProperty.Register(nameof(Light), typeof(bool), typeof(LannetecIcon),
                new PropertyMetadata(false, OnColorChanged));
        public static readonly DependencyProperty FlatProperty =
            DependencyProperty.Register(nameof(Flat), typeof(bool), typeof(LannetecIcon),
                new PropertyMetadata(false, OnColorChanged));
        public static readonly DependencyProperty LiveProperty =
            DependencyProperty.Register(nameof(Live), typeof(bool), typeof(LannetecIcon),
                new PropertyMetadata(false, OnLiveChanged));

        public double Size { get => (double)GetValue(SizeProperty); set => SetValue(SizeProperty, value); }
        public bool Light { get => (bool)GetValue(LightProperty); set => SetValue(LightProperty, value); }
        public bool Flat { get => (bool)GetValue(FlatProperty); set => SetValue(FlatProperty, value); }
        public bool Live { get => (bool)GetValue(LiveProperty); set => SetValue(LiveProperty, value); }

        /// <summary>
        /// Holds the running storyboard so StopPulse can halt it. It is null whenever no pulse is
        /// running.
        /// </summary>
        private Storyboard _pulse;
        /// <summary>
        /// True only between Loaded and Unloaded. ApplyLive refuses to start an animation outside
        /// that span.
        /// </summary>
        private bool _loaded;

        public LannetecIcon()
        {
            InitializeComponent();
            // ApplyLive returns early while _loaded is false, so a Live value set before loading
            // only takes effect here.
            Loaded += (_, _) => { _loaded = true; ApplyColors(); ApplyLive(); };
            // Unloading stops the Forever storyboard but leaves Live unchanged, so the next Loaded
            // restarts the pulse.
            Unloaded += (_, _) => { _loaded = false; StopPulse(); };
        }

        private static void OnSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
            ((LannetecIcon)d).ApplySize();

        private static void OnColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
            ((LannetecIcon)d).ApplyColors();

        private static void OnLiveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
            ((LannetecIcon)d).ApplyLive();

        // The Viewbox scales the artwork to the requested size.
        private void ApplySize()
        {
            RootViewbox.Width = Size;
            RootViewbox.Height = Size;
        }

        private void ApplyColors()
        {
            // Size's callback fires only when the value changes, so calling ApplySize here applies
            // the default of 96 when colours are applied on load.
            ApplySize();
            // One brush is shared by both brackets, so they always match.
            var bracket = new SolidColorBrush(Light ? Ink : Colors.White);
            LeftBracket.Stroke = bracket;
            RightBracket.Stroke = bracket;
            Core.Fill = new SolidColorBrush(Light ? E700 : E400);
            // Flat makes the tile transparent, leaving the brackets and core drawn directly over
            // whatever lies behind the control.
            if (Flat)
            {
                Tile.Fill = new SolidColorBrush(Colors.Transparent);
            }
            else
            {
                Tile.Fill = new SolidColorBrush(Light ? Paper : Ink);
            }
        }

        // The core pulses 1.0 → 0.35 → 1.0 over 1.1s per half period, forever, while Live
        // is set and the control is loaded. StopPulse restores full opacity.
        private void ApplyLive()
        {
            // Stopping first keeps a single storyboard on Core, so setting Live again does not
            // stack animations.
            StopPulse();
            if (!Live || !_loaded) return;

            // Frames at 0, 1100 and 2200 ms form one 2.2 s cycle. Linear frames fade steadily
            // rather than stepping between values.
            var animation = new DoubleAnimationUsingKeyFrames
            {
                RepeatBehavior = RepeatBehavior.Forever,
                KeyFrames =
                {
                    new LinearDoubleKeyFrame { KeyTime = KeyTime.FromTimeSpan(TimeSpan.Zero), Value = 1.0 },
                    new LinearDoubleKeyFrame { KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1100)), Value = 0.35 },
                    new LinearDoubleKeyFrame { KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(2200)), Value = 1.0 },
                }
            };
            Storyboard.SetTarget(animation, Core);
            Storyboard.SetTargetProperty(animation, "Opacity");
            _pulse = new Storyboard();
            _pulse.Children.Add(animation);
            _pulse.Begin();
        }

        private void StopPulse()
        {
            _pulse?.Stop();
            _pulse = null;
            // Opacity is reset explicitly so the core is fully visible whenever no pulse runs,
            // including after being stopped mid-fade.
            Core.Opacity = 1.0;
        }
    }
}
