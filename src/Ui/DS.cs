/*
 * Builds every piece of WPF UI in code from one static toolkit: fonts, colours, frozen brushes and
 * factory methods for text, stacks, cards, buttons, switches, segmented controls, keycaps and
 * headers. Colour choices branch on Dark, which is read from the registry once when the class is
 * first used, so a theme change needs a new process. Small factories nest inside larger ones: Text
 * and Glyph feed Row and the stacks, those feed Card and Section, and FlatButton supplies the
 * hover and click behaviour behind BigButton, the segments, RadioRow, LinkButton and CompactTile.
 * SavePng lays out any such element off-screen and writes it to disk at double resolution.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Shape = System.Windows.Shapes.Shape;

namespace LayoutFix.App.Ui;

/// <summary>
/// The shared visual language of every LayoutFix window — Fluent light/dark, the
/// brand's violet→blue gradient, and the building blocks (cards, icon tiles,
/// switches, segmented controls, keycaps) the settings, editor, manual and OOBE
/// screens are composed from.
/// </summary>
public static class DS
{
    /// <summary>
    /// Corner radius of cards. Section and FeatureHeader also use it as the card padding, instead
    /// of Card's default of 14.
    /// </summary>
    public const double Radius = 16;

    // ── Icons: Fluent glyphs by codepoint (Segoe Fluent Icons) ───────────────
    public const string GSettings = "\uE713";
    /// <summary>
    /// Each constant is one private-use codepoint. It only draws as an icon when shown in the Icons
    /// font family, which is what Glyph sets.
    /// </summary>
    public const string GKeyboard = "\uE765";
    public const string GGlobe = "\uE774";
    public const string GEnter = "\uE751";
    public const string GApps = "\uE71D";
    public const string GWords = "\uE9D5";
    public const string GShortcut = "\uEDA7";
    public const string GInfo = "\uE946";
    public const string GBook = "\uE736";
    public const string GPower = "\uE7E8";
    public const string GSwitch = "\uE8AB";
    public const string GShield = "\uEA18";
    public const string GAdmin = "\uE7EF";
    public const string GChat = "\uE8BD";
    public const string GNote = "\uE70B";
    public const string GPulse = "\uE9D9";
    public const string GAdd = "\uE710";
    public const string GRemove = "\uE738";
    public const string GChevron = "\uE76C";
    public const string GChevronDown = "\uE70D";
    public const string GChevronUp = "\uE70E";
    public const string GVolume = "\uE767";
    public const string GPlay = "\uE768";
    public const string GCheck = "\uE73E";
    public const string GWarning = "\uE7BA";
    public const string GLog = "\uE9F9";
    public const string GQuit = "\uE711";
    public const string GCursor = "\uE8D2";
    public const string GSync = "\uE895";
    public const string GPerson = "\uE77B";
    public const string GLink = "\uE71B";
    public const string GApp = "\uE737";
    public const string GSuccess = "\uE930";
    public const string GRocket = "\uE7C1";
    public const string GSparkle = "\uE734";
    public const string GTranslate = "\uE8C1";
    public const string GChip = "\uE950";
    public const string GBolt = "\uE945";
    public const string GLock = "\uE72E";

    // ── Brand palette ─────────────────────────────────────────────────────────
    public static readonly Color BrandTop = Color.FromRgb(92, 77, 242);
    /// <summary>
    /// BrandTop and BrandBottom are the stops of BrandBrush. BrandBottom alone is the accent for
    /// radio rings, links and the selected keycap's lip.
    /// </summary>
    public static readonly Color BrandBottom = Color.FromRgb(31, 115, 250);
    public static readonly Color Success = Color.FromRgb(33, 186, 107);
    public static readonly Color Warning = Color.FromRgb(250, 158, 33);
    public static readonly Color Danger = Color.FromRgb(240, 77, 92);
    public static readonly Color Teal = Color.FromRgb(33, 186, 158);
    public static readonly Color Ocean = Color.FromRgb(20, 140, 191);
    public static readonly Color Violet = Color.FromRgb(140, 92, 245);
    public static readonly Color Pink = Color.FromRgb(237, 92, 158);
    public static readonly Color GreyTop = Color.FromRgb(140, 140, 140);
    public static readonly Color GreyBottom = Color.FromRgb(89, 89, 89);
    public static readonly Color DeepGreen = Color.FromRgb(20, 140, 115);

    // ── Gradients behind icon tiles ───────────────────────────────────────────
    public static readonly (Color, Color) Brand = (BrandTop, BrandBottom);
    /// <summary>
    /// Each pair is (top, bottom) as IconTile reads it. The second colour also tints the tile's
    /// drop shadow.
    /// </summary>
    public static readonly (Color, Color) Grey = (GreyTop, GreyBottom);
    public static readonly (Color, Color) Hot = (Warning, Danger);
    public static readonly (Color, Color) Sea = (Teal, Ocean);
    public static readonly (Color, Color) Purple = (Violet, BrandTop);
    public static readonly (Color, Color) Green = (Success, DeepGreen);
    public static readonly (Color, Color) Improve = (Pink, Violet);
    public static readonly (Color, Color) Translate = (Color.FromRgb(41, 171, 217), BrandBottom);
    public static readonly (Color, Color) AiService = (GreyTop, BrandTop);

    // ── Type ──────────────────────────────────────────────────────────────────
    public static readonly FontFamily Font = new("Segoe UI Variable Text, Segoe UI");
    /// <summary>
    /// A comma-separated family lists fallbacks: WPF uses the first font that is installed, then
    /// the next.
    /// </summary>
    public static readonly FontFamily DisplayFont = new("Segoe UI Variable Display, Segoe UI");
    public static readonly FontFamily Icons = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>
    /// Holds the decoded logo after the first successful load, so later headers reuse one frozen
    /// bitmap.
    /// </summary>
    private static BitmapSource? appIcon;

    /// <summary>
    /// Whether this process must follow the Windows dark app theme.
    ///
    /// Read once at startup; nothing listens for the setting changing
    /// underneath a running UI.
    /// </summary>
    public static bool Dark { get; } = ReadDark();

    /// <summary>
    /// Only an explicit AppsUseLightTheme of integer 0 means dark. A missing key, a missing value
    /// or a value that is not an int all give light.
    /// </summary>
    private static bool ReadDark()
    {
        try
        {
            // OpenSubKey returns null for a missing key, which the ?. on the next line turns into
            // light mode.
            using var personalize = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // The `is int` pattern rejects a value stored as another registry type instead of
            // converting it.
            return personalize?.GetValue("AppsUseLightTheme") is int light && light == 0;
        }
        catch
        {
            // No registry access shouldn't take the whole UI down with it.
            return false;
        }
    }

    // ── Brushes (frozen) ──────────────────────────────────────────────────────
    public static Brush B(Color c)
    {
        // Every brush property below calls this, so each access builds a new brush rather than
        // sharing one instance.
        var b = new SolidColorBrush(c);
        // A frozen brush cannot be changed and can be used from any thread, so handing the same
        // object to several elements is harmless.
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Opacity runs from 0 to 1 and is scaled to an alpha byte. For example, 0.09 gives 22.95,
    /// which rounds to 23, and 0.12 gives 30.6, which rounds to 31.
    /// </summary>
    public static Brush B(Color c, double opacity) =>
        B(Color.FromArgb((byte)Math.Round(opacity * 255), c.R, c.G, c.B));

    public static LinearGradientBrush Gradient(Color a, Color b, bool vertical = false)
    {
        // The vertical form runs top-centre to bottom-centre. The default runs corner to corner,
        // top-left to bottom-right, so it is diagonal rather than purely horizontal.
        var g = new LinearGradientBrush(a, b,
            vertical ? new Point(0.5, 0) : new Point(0, 0),
            vertical ? new Point(0.5, 1) : new Point(1, 1));
        g.Freeze();
        return g;
    }

    /// <summary>
    /// This is a property, so each read returns a new frozen gradient.
    /// </summary>
    public static LinearGradientBrush BrandBrush => Gradient(BrandTop, BrandBottom);
    /// <summary>
    /// All themed brushes pick their colour from Dark at the moment they are read. Elements built
    /// earlier keep the brush they were given.
    /// </summary>
    public static Brush WindowBackground => B(Dark
        ? Color.FromRgb(32, 32, 36)
        : Color.FromRgb(243, 243, 246));
    public static Brush CardFill => B(Dark
        ? Color.FromRgb(43, 43, 48)
        : Colors.White);
    public static Brush SidebarFill => B(Dark
        ? Color.FromRgb(27, 27, 31)
        : Color.FromRgb(236, 236, 241));
    public static Brush Primary => B(Dark ? Colors.White : Color.FromRgb(28, 28, 30));
    public static Brush Secondary => B(Dark
        ? Color.FromRgb(174, 174, 178)
        : Color.FromRgb(110, 110, 115));
    public static Brush Tertiary => B(Dark
        ? Color.FromRgb(124, 124, 128)
        : Color.FromRgb(160, 160, 166));
    /// <summary>
    /// A 9 % wash of the text colour, so dividers and card borders stay faint on both themes.
    /// </summary>
    public static Brush Hairline => B(Dark ? Colors.White : Colors.Black, 0.09);
    /// <summary>
    /// Hover and track fills pass small opacities here, such as 0.04 to 0.11, so the same call
    /// darkens a light surface and lightens a dark one.
    /// </summary>
    public static Brush Tint(double opacity) => B(Dark ? Colors.White : Colors.Black, opacity);
    public static Brush FieldFill => B(Dark
        ? Color.FromRgb(30, 30, 34)
        : Colors.White);

    // ── Controls as plain elements ────────────────────────────────────────────
    public static TextBlock Text(string text, double size = 13, FontWeight? weight = null,
        Brush? color = null, bool wrap = true) => new()
    {
        Text = text,
        FontFamily = Font,
        FontSize = size,
        FontWeight = weight ?? FontWeights.Normal,
        Foreground = color ?? Primary,
        TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
        TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// This is Text with the Secondary colour and a smaller default size, and it still wraps.
    /// </summary>
    public static TextBlock Caption(string text, double size = 11.5) =>
        Text(text, size, color: Secondary);

    public static TextBlock Glyph(string glyph, double size, Brush color) => new()
    {
        Text = glyph,
        FontFamily = Icons,
        FontSize = size,
        Foreground = color,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>Uppercase section label above a card's rows.</summary>
    public static TextBlock SectionLabel(string text)
    {
        // ToUpperInvariant keeps the casing the same whatever the current culture is. Wrapping is
        // off, so a long label is cut short with an ellipsis.
        var label = Text(text.ToUpperInvariant(), 10.5, FontWeights.Bold, Secondary, wrap: false);
        label.Margin = new Thickness(0, 0, 0, 2);
        return label;
    }

    /// <summary>Rounded white card with a soft shadow; the settings-app shell.</summary>
    public static Border Card(UIElement content, double padding = 14) => new()
    {
        Child = content,
        Padding = new Thickness(padding),
        CornerRadius = new CornerRadius(Radius),
        Background = CardFill,
        BorderBrush = Hairline,
        BorderThickness = new Thickness(1),
        Effect = new DropShadowEffect { BlurRadius = 12, ShadowDepth = 2, Direction = 270,
            Opacity = Dark ? 0.25 : 0.06, Color = Colors.Black },
    };

    /// <summary>A titled group of rows, Settings-app style.</summary>
    public static Border Section(string? title, params UIElement[] rows)
    {
        // Rows are added in argument order. A null title gives a card with rows only, and no rows
        // gives a card holding just the label.
        var stack = VStack(12);
        if (title != null) stack.Children.Add(SectionLabel(title));
        foreach (var row in rows) stack.Children.Add(row);
        // Radius is passed as the padding, so sections get 16 instead of Card's default 14.
        return Card(stack, Radius);
    }

    public static StackPanel VStack(double spacing, params UIElement[] children)
    {
        // The Spacing value handed to SpacedStack sets the gap between children. HStack below
        // differs only in orientation.
        var p = new SpacedStack { Orientation = Orientation.Vertical, Spacing = spacing };
        foreach (var c in children) p.Children.Add(c);
        return p;
    }

    public static StackPanel HStack(double spacing, params UIElement[] children)
    {
        var p = new SpacedStack { Orientation = Orientation.Horizontal, Spacing = spacing };
        foreach (var c in children) p.Children.Add(c);
        return p;
    }

    /// <summary>leading fills the width; trailing stays at its natural size.</summary>
    public static DockPanel Row(UIElement leading, UIElement? trailing, double gap = 12)
    {
        // The trailing element is added first and docked right. The leading element is added last,
        // so LastChildFill stretches it over whatever width is left.
        var d = new DockPanel { LastChildFill = true };
        // Only a FrameworkElement trailing is added. A null trailing leaves leading alone in the
        // panel.
        if (trailing is FrameworkElement fe)
        {
            fe.Margin = new Thickness(gap, 0, 0, 0);
            fe.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(fe, Dock.Right);
            d.Children.Add(fe);
        }
        d.Children.Add(leading);
        return d;
    }

    public static Border Divider() => new()
    {
        Height = 1,
        Background = Hairline,
        Margin = new Thickness(0, 2, 0, 2),
    };

    /// <summary>Rounded-square gradient tile carrying a Fluent glyph.</summary>
    public static FrameworkElement IconTile(string glyph, (Color Top, Color Bottom) colors, double size = 30)
    {
        // A size of 30 gives a corner radius of 8.4 and a glyph of 14.4, so proportions hold at 28
        // and 36 too.
        var g = new Grid { Width = size, Height = size };
        // The three layers share one radius: the gradient, the gloss and the glyph centred on top,
        // in that z-order.
        var radius = new CornerRadius(size * 0.28);
        g.Children.Add(new Border
        {
            CornerRadius = radius,
            Background = Gradient(colors.Top, colors.Bottom),
        });
        // Gloss: a translucent sheen over the top half.
        g.Children.Add(new Border
        {
            CornerRadius = radius,
            Background = new LinearGradientBrush(Color.FromArgb(71, 255, 255, 255), Colors.Transparent,
                new Point(0.5, 0), new Point(0.5, 0.5)),
        });
        // The soft shadow under the white glyph keeps it readable against the lighter top stop.
        var mark = Glyph(glyph, size * 0.48, Brushes.White);
        mark.Effect = new DropShadowEffect { BlurRadius = 2, ShadowDepth = 1, Direction = 270, Opacity = 0.2 };
        g.Children.Add(mark);
        // The outer shadow takes the bottom colour, so each tile glows in its own hue.
        g.Effect = new DropShadowEffect { BlurRadius = 8, ShadowDepth = 2, Direction = 270,
            Opacity = 0.35, Color = colors.Bottom };
        return g;
    }

    /// <summary>Single keycap chip for the manual's keyboard illustrations.</summary>
    public static FrameworkElement Keycap(string glyph, bool selected, double size = 54)
    {
        // With the default size 54, the radius is 11.88 and the grid is 57.24 tall.
        var radius = new CornerRadius(size * 0.22);
        // Both keycap layers are 54 tall: the lip is pinned to the bottom and the face to the top,
        // so 3.24 px of the lip shows below the face as key depth.
        var g = new Grid { Width = size, Height = size * 1.06 };
        g.Children.Add(new Border // under-key lip
        {
            CornerRadius = radius,
            Height = size,
            VerticalAlignment = VerticalAlignment.Bottom,
            Background = selected ? B(BrandBottom, 0.95) : B(Color.FromRgb(184, 184, 184)),
        });
        // The face is added after the lip so it draws on top. A selected key switches the face to
        // the brand gradient and the label to white.
        g.Children.Add(new Border
        {
            CornerRadius = radius,
            Height = size,
            VerticalAlignment = VerticalAlignment.Top,
            Background = selected ? Gradient(BrandTop, BrandBottom, true) : Gradient(Colors.White, Color.FromRgb(230, 230, 230), true),
            BorderThickness = new Thickness(1.2),
            BorderBrush = new LinearGradientBrush(Color.FromArgb(230, 255, 255, 255), Colors.Transparent, 90),
            Child = new TextBlock
            {
                // Keycaps keep their geometry in RTL — `a` stays left, `ל` right.
                Text = glyph,
                FontFamily = DisplayFont,
                FontSize = size * 0.4,
                FontWeight = FontWeights.Bold,
                Foreground = selected ? Brushes.White : B(Color.FromRgb(41, 48, 77)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FlowDirection = FlowDirection.LeftToRight,
            },
        });
        // The shadow is set on the whole grid, so it follows the combined outline of the lip and
        // the face.
        g.Effect = new DropShadowEffect { BlurRadius = 10, ShadowDepth = 4, Direction = 270, Opacity = 0.18 };
        return g;
    }

    /// <summary>Script glyph for a language family — the per-language tile icon.</summary>
    public static string LanguageGlyph(string code) => code switch
    {
        "he" => "א",
        "ru" => "Я",
        "ar" => "ع",
        _ => "A",
    };

    // ── Windows ───────────────────────────────────────────────────────────────

    /// <summary>Brand header band: logo, name, and a status pill.</summary>
    public static Border BrandHeader(string title, string subtitle, UIElement? trailing = null, double iconSize = 58)
    {
        // An icon larger than 50 switches to the large variant: a title of 22 rather than 17, a
        // subtitle of 12.5 rather than 11.5, and vertical padding of 16 rather than 14. The
        // default of 58 is large.
        var left = VStack(3,
            Text(title, iconSize > 50 ? 22 : 17, FontWeights.Bold, Brushes.White, wrap: false),
            Text(subtitle, iconSize > 50 ? 12.5 : 11.5, color: B(Colors.White, 0.85)));
        left.VerticalAlignment = VerticalAlignment.Center;

        var icon = AppIcon(iconSize);
        icon.Margin = new Thickness(0, 0, 14, 0);

        // Docking order matters. The icon docks left and the optional trailing element docks right
        // before the text block is added, so the text fills the middle.
        var panel = new DockPanel();
        DockPanel.SetDock(icon, Dock.Left);
        panel.Children.Add(icon);
        if (trailing is FrameworkElement fe)
        {
            DockPanel.SetDock(fe, Dock.Right);
            fe.VerticalAlignment = VerticalAlignment.Center;
            fe.Margin = new Thickness(12, 0, 0, 0);
            panel.Children.Add(fe);
        }
        // Added last so LastChildFill gives it the leftover width between the icon and the
        // trailing element.
        panel.Children.Add(left);

        // The grid stacks its layers in order: the brand gradient, then a white radial highlight
        // from the top-left corner, then the padded content on top.
        return new Border
        {
            Child = new Grid
            {
                Children =
                {
                    new Border { Background = BrandBrush },
                    new Border
                    {
                        Background = new RadialGradientBrush(Color.FromArgb(56, 255, 255, 255), Colors.Transparent)
                        {
                            Center = new Point(0, 0),
                            GradientOrigin = new Point(0, 0),
                            RadiusX = 0.7,
                            RadiusY = 1.6,
                        },
                    },
                    new Border
                    {
                        Padding = new Thickness(20, iconSize > 50 ? 16 : 14, 20, iconSize > 50 ? 16 : 14),
                        Child = panel,
                    },
                },
            },
        };
    }

    /// <summary>The LayoutFix logo rendered from the bundled PNG (so it's not the EXE glyph).</summary>
    public static Image AppIcon(double size)
    {
        // While the file is missing or fails to load, appIcon stays null, so every later call
        // tries again.
        if (appIcon == null)
        {
            try
            {
                var path = System.IO.Path.Combine(AppContext.BaseDirectory, "LayoutFix.png");
                // When the file is absent, Source stays null and the Image keeps its size but
                // draws nothing.
                if (File.Exists(path))
                {
                    var b = new BitmapImage();
                    b.BeginInit();
                    b.UriSource = new Uri(path);
                    // OnLoad decodes the whole file during EndInit, so the file is not held open
                    // once the bitmap exists.
                    b.CacheOption = BitmapCacheOption.OnLoad;
                    b.EndInit();
                    // Freezing makes the cached bitmap shareable by every header and window
                    // thread.
                    b.Freeze();
                    appIcon = b;
                }
            }
            catch { /* fall back to nothing rather than crash the header */ }
        }
        // Each call returns a new Image element, because one element cannot sit in two visual
        // trees. Only the bitmap is shared.
        return new Image
        {
            Source = appIcon,
            Width = size,
            Height = size,
            Effect = new DropShadowEffect { BlurRadius = 12, ShadowDepth = 3, Direction = 270,
                Opacity = 0.25 },
        };
    }

    /// <summary>Flat full-width action button (fix-bar / paste style).</summary>
    public static Button BigButton(string title, string glyph, bool prominent, Action action,
        double minHeight = 34)
    {
        // Prominent buttons use white glyph and text on the brand gradient. Others use Primary
        // text on a faint tint.
        var content = HStack(8,
            Glyph(glyph, 13, prominent ? Brushes.White : Primary),
            Text(title, 13, FontWeights.SemiBold, prominent ? Brushes.White : Primary, wrap: false));
        content.HorizontalAlignment = HorizontalAlignment.Center;
        // On hover, prominent buttons swap to a second gradient and plain ones go from a 6 % tint
        // to an 11 % tint.
        return FlatButton(content,
            prominent ? BrandBrush : Tint(0.06),
            prominent ? Gradient(Color.FromRgb(106, 92, 245), Color.FromRgb(51, 128, 251)) : Tint(0.11),
            action, new CornerRadius(12), new Thickness(14, 0, 14, 0), minHeight,
            prominent ? new DropShadowEffect { BlurRadius = 10, ShadowDepth = 2, Direction = 270,
                Opacity = 0.3, Color = BrandBottom } : null);
    }

    public static Button FlatButton(UIElement content, Brush normal, Brush hover, Action action,
        CornerRadius radius, Thickness padding, double minHeight = 0, Effect? effect = null)
    {
        var surface = new Border
        {
            Background = normal,
            CornerRadius = radius,
            Padding = padding,
            MinHeight = minHeight,
            Child = content,
            Effect = effect,
        };
        // Clearing Style, setting OverridesDefaultStyle and setting BareTemplate removes the
        // theme's button chrome, so the Border surface is the whole visible button. CompactTile
        // depends on Content being that Border.
        var b = new Button
        {
            Style = null,
            OverridesDefaultStyle = true,
            Content = surface,
            Template = BareTemplate,
            Cursor = Cursors.Hand,
            Focusable = true,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        // Content that did not choose a vertical alignment is centred in the surface.
        if (content is FrameworkElement fe && fe.VerticalAlignment == VerticalAlignment.Stretch)
            fe.VerticalAlignment = VerticalAlignment.Center;
        // Hover is shown by swapping the surface's Background between the two brushes passed in,
        // with no animation. A brush passed for both gives no hover change.
        b.MouseEnter += (_, _) => surface.Background = hover;
        b.MouseLeave += (_, _) => surface.Background = normal;
        // Keyboard activation raises Click too, so action runs for both mouse and keyboard.
        b.Click += (_, _) => action();
        return b;
    }

    /// <summary>
    /// Built once and shared by every FlatButton; one ControlTemplate instance can back many
    /// controls.
    /// </summary>
    public static readonly ControlTemplate BareTemplate = MakeBareTemplate();

    /// <summary>A button template that is nothing but its stretched content.</summary>
    private static ControlTemplate MakeBareTemplate()
    {
        // The visual tree is a single ContentPresenter, so the button shows its content and no
        // border, background or focus chrome of its own.
        var template = new ControlTemplate(typeof(Button));
        var face = new FrameworkElementFactory(typeof(ContentPresenter));
        // Stretching the presenter lets the surface Border fill the button's full width when the
        // button itself is stretched.
        face.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);

        template.VisualTree = face;
        return template;
    }

    /// <summary>Small "⌥Space"-style keyboard-key badge.</summary>
    public static Border KeyBadge(string keys) => new()
    {
        Child = Text(keys, 12, FontWeights.Bold, wrap: false),
        Padding = new Thickness(7, 2, 7, 3),
        CornerRadius = new CornerRadius(6),
        Background = Tint(0.08),
        VerticalAlignment = VerticalAlignment.Center,
    };

    public static UIElement ShortcutChip(string keys, string text) =>
        HStack(6, KeyBadge(keys), Caption(text, 12));

    /// <summary>Small colored uppercase badge (NEW, EXPERIMENTAL, …).</summary>
    public static Border Tag(string text, Color color, bool filled = false) => new()
    {
        Child = Text(text, 10.5, FontWeights.SemiBold, filled ? Brushes.White : B(color), wrap: false),
        Padding = new Thickness(7, 1, 7, 2),
        CornerRadius = new CornerRadius(8),
        Background = filled ? B(color) : B(color, 0.12),
        VerticalAlignment = VerticalAlignment.Center,
    };

    public static DockPanel SwitchRow(string label, bool on, Action<bool> changed,
        bool enabled = true, string? detail = null)
    {
        // With a detail, the label and a caption stack vertically as the row's leading part.
        // Without one, the plain label stands alone.
        UIElement text = detail == null ? Text(label) : VStack(2, Text(label), Caption(detail));
        var sw = new Switch(on) { IsEnabled = enabled };
        // The caller's callback is attached directly to the Switch's Toggled event and receives
        // the bool it raises.
        sw.Toggled += changed;
        var row = Row(text, sw);
        // The whole row dims to 45 % when disabled, in addition to the switch's own IsEnabled.
        row.Opacity = enabled ? 1 : 0.45;
        // The switch gets the row's label as its automation name, so assistive tools announce the
        // setting rather than an unnamed toggle.
        AutomationName(sw, label);
        return row;
    }

    public static void AutomationName(DependencyObject o, string name) =>
        System.Windows.Automation.AutomationProperties.SetName(o, name);

    /// <summary>A segmented control: one rounded track, the chosen segment raised.</summary>
    public static Border Segmented<T>(IReadOnlyList<(T Value, string Label)> options, T selected,
        Action<T> changed, bool enabled = true)
    {
        // One row in a UniformGrid gives each segment an equal width, whatever its label length.
        var wrap = new UniformGrid { Rows = 1 };
        foreach (var (value, label) in options)
        {
            // Matching uses the default equality comparer. When nothing equals selected, no
            // segment is raised, and equal duplicates are all raised.
            var on = EqualityComparer<T>.Default.Equals(value, selected);
            var chip = Text(label, 12.5, on ? FontWeights.SemiBold : FontWeights.Normal,
                on ? Brushes.White : Primary, wrap: false);
            chip.HorizontalAlignment = HorizontalAlignment.Center;
            // A selected segment uses the brand brush for both its normal and hover states, so
            // hovering it shows no change. The foreach variable is new on each pass, so each
            // lambda reports its own value.
            var button = FlatButton(chip,
                on ? BrandBrush : Brushes.Transparent,
                on ? BrandBrush : Tint(0.06),
                () => { if (enabled) changed(value); },
                new CornerRadius(8), new Thickness(10, 5, 10, 6));
            AutomationName(button, label);
            wrap.Children.Add(button);
        }
        return new Border
        {
            Child = wrap,
            Padding = new Thickness(3),
            CornerRadius = new CornerRadius(10),
            Background = Tint(0.05),
            BorderBrush = Hairline,
            BorderThickness = new Thickness(1),
            Opacity = enabled ? 1 : 0.45,
        };
    }

    /// <summary>Radio row: accent ring when selected, plain ring otherwise.</summary>
    public static Button RadioRow(string title, bool on, Action pick, UIElement? trailing = null,
        bool enabled = true, bool truncate = false)
    {
        // On a selected ring, the 5.5 px accent stroke around the white fill draws a thick accent
        // ring with a white centre. Unselected, a thin Secondary outline encloses a transparent
        // centre.
        var ring = new Grid { Width = 18, Height = 18 };
        ring.Children.Add(new Ellipse
        {
            Stroke = on ? B(BrandBottom) : Secondary,
            StrokeThickness = on ? 5.5 : 1.5,
            Fill = on ? Brushes.White : Brushes.Transparent,
        });
        // With truncate set, the title stays on one line and ends in an ellipsis instead of
        // wrapping.
        var label = Text(title, 13, on ? FontWeights.SemiBold : FontWeights.Normal, wrap: !truncate);
        label.Margin = new Thickness(10, 0, 0, 0);
        var content = new DockPanel();
        DockPanel.SetDock(ring, Dock.Left);
        content.Children.Add(ring);
        content.Children.Add(label);
        // The trailing element goes through Row, so it docks right and the ring and title take the
        // remaining width. Disabled rows ignore clicks in the lambda instead of through IsEnabled.
        var b = FlatButton(Row(content, trailing), Brushes.Transparent, Tint(0.04), () => { if (enabled) pick(); },
            new CornerRadius(8), new Thickness(6, 7, 6, 7));
        b.Opacity = enabled ? 1 : 0.45;
        AutomationName(b, title);
        return b;
    }

    /// <summary>Compact accent link under a description ("Open Quick Fix…").</summary>
    public static Button LinkButton(string title, Action action, string? glyph = null)
    {
        // One frozen accent brush is shared by the glyph and the text.
        var color = B(BrandBottom);
        var content = glyph == null ? Text(title, 12.5, FontWeights.Medium, color)
            : (UIElement)HStack(6, Glyph(glyph, 11, color),
                Text(title, 12.5, FontWeights.Medium, color));
        var b = FlatButton(content, Brushes.Transparent, Tint(0.04), action,
            new CornerRadius(6), new Thickness(4, 2, 4, 2));
        // Left alignment keeps the link as wide as its text, instead of stretching across its
        // container.
        b.HorizontalAlignment = HorizontalAlignment.Left;
        return b;
    }

    /// <summary>Compact tile for utility rows (miniapps launcher).</summary>
    public static Button CompactTile(string title, string glyph, (Color, Color) colors, Action action)
    {
        var content = VStack(5, IconTile(glyph, colors, 28), Text(title, 11.5, FontWeights.SemiBold, wrap: false));
        // The cast holds because the stack's two children, the icon tile and the title text, are
        // both FrameworkElements. Centring each one keeps the label under the tile.
        foreach (FrameworkElement c in content.Children) c.HorizontalAlignment = HorizontalAlignment.Center;
        var radius = new CornerRadius(12);
        // The hairline border is set afterwards on the surface Border that FlatButton places in
        // Content, because FlatButton has no border parameter.
        var b = FlatButton(content, Tint(0.04), Tint(0.08), action, radius, new Thickness(6, 8, 6, 8), minHeight: 62);
        ((Border)b.Content).BorderBrush = Hairline;
        ((Border)b.Content).BorderThickness = new Thickness(1);
        // Named after the title, because the tile's visible content is a glyph plus text.
        AutomationName(b, title);
        return b;
    }

    /// <summary>Icon tile + title + caption + accent switch — the feature row in app pages.</summary>
    public static Border FeatureHeader(string glyph, (Color, Color) colors, string title,
        string intro, bool on, Action<bool> changed)
    {
        // A 36 px tile, larger than the 30 default, so the feature heading stands out from the
        // rows beneath it.
        var icon = IconTile(glyph, colors, 36);
        icon.Margin = new Thickness(0, 0, 12, 0);
        var text = VStack(3, Text(title, 15, FontWeights.SemiBold), Caption(intro));
        var head = new DockPanel();
        DockPanel.SetDock(icon, Dock.Left);
        head.Children.Add(icon);
        head.Children.Add(text);
        var sw = new Switch(on);
        sw.Toggled += changed;
        AutomationName(sw, title);
        // The switch goes through Row, so it sits at its natural size on the right while the icon
        // and text share the rest of the card.
        return Card(Row(head, sw), Radius);
    }

    // ── Image export ──────────────────────────────────────────────────────────
    public static void SavePng(FrameworkElement element, string path, double width)
    {
        // The element is measured with unlimited height, then arranged at its desired height, so
        // this works on an element that was never shown in a window.
        element.Measure(new Size(width, double.PositiveInfinity));
        element.Arrange(new Rect(0, 0, width, element.DesiredSize.Height));
        // Forces layout to finish, so ActualHeight is final before the bitmap is sized from it.
        element.UpdateLayout();

        // Scale 2 doubles both the pixel count and the DPI. For example, width 400 and height
        // 123.4 give a 800 × 247 bitmap at 192 DPI, and the layout still maps one DIP to two
        // pixels.
        const double scale = 2;
        var bmp = new RenderTargetBitmap(
            (int)Math.Ceiling(width * scale), (int)Math.Ceiling(element.ActualHeight * scale),
            96 * scale, 96 * scale, PixelFormats.Pbgra32);
        bmp.Render(element);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bmp));
        // A bare file name has no directory part, so no folder is created. Otherwise any missing
        // folders are made first.
        var folder = System.IO.Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        // File.Create overwrites an existing file. The using declaration closes the stream when
        // the method returns.
        using var stream = File.Create(path);
        encoder.Save(stream);
    }
}
