/*
 * AccountPanel shows a sign-up, sign-in or forgot-password form, or a subscription status card,
 * depending on whether the license manager reports the computer as registered. Every change
 * rebuilds the whole Content from scratch through Build: a License.Changed event, a mode switch,
 * or a finished reset-link request. Typed email and password survive these rebuilds because they
 * are held in fields and written back into the fresh controls. Submit passes the credentials to
 * LicenseManager with a callback. Failures appear through License.LastError and success text
 * through info, and Message renders either one. The Changed handler is removed on Unloaded and
 * attached again on Loaded, so the panel does not rebuild while it is off screen.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LayoutFix.Core;

namespace LayoutFix.App.Ui;

/// <summary>The Account tab: sign-up / sign-in / forgot-password + subscription status.</summary>
public sealed class AccountPanel : ContentControl
{
    /// <summary>
    /// Forgot is reached only from SignIn through the link row. The segmented control offers only
    /// Register and SignIn.
    /// </summary>
    private enum Mode { Register, SignIn, Forgot }

    private readonly AppController app;

    private LicenseManager License => app.License;

    private Mode mode = Mode.Register;
    /// <summary>
    /// email and password outlive each Build, which creates new input controls every time. Refresh
    /// copies what is typed back into these fields, and the new controls are seeded from them.
    /// </summary>
    private string email = "";
    /// <summary>
    /// Cleared only after a successful register or sign-in, so a failed attempt keeps the password
    /// for a retry.
    /// </summary>
    private string password = "";
    /// <summary>
    /// Success text, shown only when License.LastError is null. It is cleared on every mode switch
    /// and on every Submit.
    /// </summary>
    private string? info;

    public AccountPanel(AppController app)
    {
        this.app = app;
        Build();
        License.Changed += Build;
        Unloaded += (_, _) => License.Changed -= Build;
        Loaded += (_, _) =>
        {
            // Removing before adding keeps the handler from being attached twice on the first
            // load, when the constructor's subscription is still in place. The Build that follows
            // picks up any license change that happened while the panel was unloaded.
            License.Changed -= Build;
            License.Changed += Build;
            Build();
        };
    }

    private void Build()
    {
        Content = DS.VStack(12, [License.IsRegistered ? StatusCard() : SignUpCard(), PrivacyNote()]);
    }

    /// <summary>In-panel answer to "will my typed text be sent anywhere?".</summary>
    private static UIElement PrivacyNote()
    {
        var mark = DS.IconTile(DS.GShield, DS.Green, size: 28);
        mark.Margin = new Thickness(0, 0, 12, 0);

        var row = new DockPanel();
        DockPanel.SetDock(mark, Dock.Left);
        row.Children.Add(mark);
        row.Children.Add(DS.Caption(L.T("acct.privacyWin", "The license check sends only your account email and an anonymous ID for this computer. Layout fixing runs entirely on this PC and keeps working offline; your typing stays on your PC."), 11.5));
        return DS.Card(row, 14);
    }

    // MARK: Sign up / sign in / forgot
    private UIElement SignUpCard()
    {
        // In Forgot mode the control shows SignIn as selected and is dimmed. Picking any segment
        // clears both messages and rebuilds.
        var seg = DS.Segmented(
            [(Mode.Register, L.T("acct.create", "Create account")), (Mode.SignIn, L.T("acct.signIn", "Sign in"))],
            mode == Mode.Forgot ? Mode.SignIn : mode,
            m => { mode = m; License.LastError = null; info = null; Build(); });
        if (mode == Mode.Forgot) seg.Opacity = 0.5;

        string desc = mode switch
        {
            Mode.Register => L.F("acct.registerHelp", "Create your account to start the %d-day free trial — no card needed. Then LayoutFix is %@.", 7, Pricing.Plans),
            Mode.SignIn => L.T("acct.signInHelpWin", "Sign in with your LayoutFix account to use your subscription on this computer (up to 3 computers, Mac or Windows)."),
            _ => L.T("acct.forgotHelp", "Enter your account email and we'll send you a link to choose a new password."),
        };

        var emailBox = Field();
        emailBox.Text = email;
        DS.AutomationName(emailBox, L.T("acct.email", "Email"));
        var fields = DS.VStack(4, [DS.Text(L.T("acct.email", "Email"), 12, FontWeights.SemiBold), emailBox]);

        PasswordBox? pass = null;
        if (mode != Mode.Forgot)
        {
            pass = new PasswordBox
            {
                FontFamily = DS.Font,
                FontSize = 13,
                Padding = new Thickness(10, 7, 10, 7),
                Background = DS.FieldFill,
                Foreground = DS.Primary,
                BorderBrush = DS.Hairline,
                BorderThickness = new Thickness(1),
                Password = password,
            };
            string passLabel = mode == Mode.Register ? L.T("acct.newPassword", "Choose a password (8+ characters)") : L.T("acct.password", "Password");
            DS.AutomationName(pass, passLabel);
            var passText = DS.Text(passLabel, 12, FontWeights.SemiBold);
            passText.Margin = new Thickness(0, 6, 0, 0);
            fields.Children.Add(passText);
            fields.Children.Add(pass);
        }

        var message = Message();
        string submitLabel = mode == Mode.Register ? L.T("acct.startTrial", "Start Free Trial")
            : mode == Mode.SignIn ? L.T("acct.signIn", "Sign in") : L.T("acct.sendLink", "Send Reset Link");
        var submit = DS.BigButton(submitLabel, mode == Mode.Forgot ? DS.GChat : mode == Mode.Register ? DS.GRocket : DS.GPerson, prominent: true, action: Submit);

        // Runs once at build time and on every keystroke. It syncs the typed values into state and
        // recomputes whether Submit is enabled.
        void Refresh()
        {
            email = emailBox.Text;
            if (pass is not null) password = pass.Password;
            bool enabled = CanSubmit();
            submit.IsEnabled = enabled && !License.Busy;
            submit.Opacity = submit.IsEnabled ? 1 : 0.6;
        }
        emailBox.TextChanged += (_, _) => Refresh();
        if (pass is not null)
        {
            pass.PasswordChanged += (_, _) => Refresh();
            // Enter submits even while the button is disabled. Submit repeats the CanSubmit and
            // Busy checks, so incomplete input does nothing.
            pass.KeyDown += (_, e) => { if (e.Key == Key.Enter) Submit(); };
        }
        Refresh();

        var switchRow = new DockPanel();
        if (mode == Mode.SignIn)
        {
            switchRow.Children.Add(DS.LinkButton(L.T("acct.forgot", "Forgot password?"), () => { mode = Mode.Forgot; License.LastError = null; info = null; Build(); }));
        }
        else if (mode == Mode.Forgot)
        {
            switchRow.Children.Add(DS.LinkButton(L.T("acct.backToSignIn", "Back to sign in"), () => { mode = Mode.SignIn; License.LastError = null; info = null; Build(); }));
        }
        if (License.Busy) switchRow.Children.Add(BusyText());

        var stack = DS.VStack(14, [seg, DS.Caption(desc, 13), fields]);
        if (message is not null) stack.Children.Add(message);
        stack.Children.Add(submit);
        stack.Children.Add(switchRow);
        return DS.Card(stack, 18);
    }

    private bool CanSubmit()
    {
        // This is only a loose shape check. "me@home" fails because it has no dot, while "a@b."
        // passes.
        bool ok = email.Contains('@') && email.Contains('.');
        // Register needs a password of at least 8 characters and SignIn needs any non-empty one.
        // Forgot needs only the email.
        return mode switch
        {
            Mode.Register => ok && password.Length >= 8,
            Mode.SignIn => ok && password.Length > 0,
            _ => ok,
        };
    }

    private void Submit()
    {
        if (!CanSubmit() || License.Busy) return;
        info = null;
        switch (mode)
        {
            case Mode.Register:
                // The panel is not rebuilt here. Any new status shows up only through
                // License.Changed.
                License.Register(email, password, ok => { if (ok) password = ""; });
                break;
            case Mode.SignIn:
                License.SignIn(email, password, ok => { if (ok) password = ""; });
                break;
            default:
                // On success the note is set, mode returns to SignIn and the form is rebuilt, so
                // the note appears above the sign-in fields. On failure nothing in this callback
                // changes.
                License.ForgotPassword(email, ok =>
                {
                    if (!ok) return;
                    info = L.T("acct.linkSent", "If that email has an account, a reset link is on its way.");
                    mode = Mode.SignIn;
                    Build();
                });
                break;
        }
    }

    // MARK: Subscription status
    private UIElement StatusCard()
    {
        var (title, detail, glyph, tile) = Look();
        var icon = DS.IconTile(glyph, tile, size: 40);
        icon.Margin = new Thickness(0, 0, 12, 0);

        var head = new DockPanel();
        DockPanel.SetDock(icon, Dock.Left);
        head.Children.Add(icon);
        head.Children.Add(DS.VStack(3, [DS.Text(title, 16, FontWeights.SemiBold), DS.Caption(detail, 12)]));

        var stack = DS.VStack(14, [head]);
        if (!string.IsNullOrEmpty(License.Email))
            stack.Children.Add(DS.HStack(6, [DS.Glyph(DS.GPerson, 12, DS.Secondary), DS.Caption(License.Email, 12)]));

        var message = Message();
        if (message is not null) stack.Children.Add(message);

        // Only an Active license gets the manage link. Trial and every other state get the
        // prominent checkout button instead.
        var primary = License.Status is LicenseState.Active
            ? DS.BigButton(L.T("acct.manage", "Manage Subscription"), DS.GLink, false, License.OpenManageSubscription)
            : DS.BigButton(L.F("acct.subscribe", "Subscribe — from %@/month", "$2.50"), DS.GRocket, true, License.OpenCheckout);
        var refresh = DS.BigButton(L.T("acct.refresh", "Refresh"), DS.GSync, false, () => License.Refresh());
        refresh.Width = 130;
        refresh.Margin = new Thickness(10, 0, 0, 0);
        stack.Children.Add(DS.Row(primary, refresh));

        var footer = new DockPanel();
        var signOut = DS.LinkButton(L.T("acct.signOutWin", "Sign out of this computer"), License.SignOut);
        DockPanel.SetDock(signOut, Dock.Right);
        footer.Children.Add(signOut);
        if (License.Busy) footer.Children.Add(BusyText());
        stack.Children.Add(footer);

        // This reminder is shown in every non-Active state, the same case in which the checkout
        // button appears.
        if (License.Status is not LicenseState.Active)
            stack.Children.Add(DS.Caption(L.T("acct.afterPay", "After paying in the browser, come back and click Refresh — or just wait a minute."), 11));
        return DS.Card(stack, 18);
    }

    private (string Title, string Detail, string Glyph, (Color A, Color B) Tile) Look()
    {
        // "D" is the long date pattern of the current culture, applied after converting to local
        // time.
        string Fmt(DateTimeOffset d) => d.LocalDateTime.ToString("D");
        switch (License.Status)
        {
            case LicenseState.Trial t:
            {
                // Days are rounded up and clamped at zero. For example, 2.1 days left shows 3, and
                // an end time already past shows 0.
                int days = Math.Max(0, (int)Math.Ceiling((t.Ends - DateTimeOffset.UtcNow).TotalDays));
                return (L.F("acct.trialTitle", "Free trial — %d days left", days), L.F("acct.trialDetail", "Your trial ends on %@. Subscribe any time to keep LayoutFix working.", Fmt(t.Ends)), DS.GRocket, DS.Brand);
            }
            case LicenseState.Active a:
                // A Cancels date means the subscription is cancelled but still paid through that
                // date. It takes priority over the regular period end.
                if (a.Cancels is { } until)
                    return (L.F("acct.cancelsTitle", "Subscribed until %@", Fmt(until)), L.F("acct.cancelsDetail", "Your subscription is cancelled and LayoutFix keeps working until %@. To keep it after that, renew in Manage Subscription.", Fmt(until)), DS.GWarning, (DS.Warning, DS.Pink));
                return (L.T("acct.activeTitle", "Subscribed"), L.F("acct.activeDetailWin", "LayoutFix is active on this computer. Your current period runs until %@.", Fmt(a.Ends)), DS.GSuccess, DS.Green);
            // Any status that is neither Trial nor Active lands here.
            default:
                return (L.T("acct.expiredTitle", "Subscription needed"), L.F("acct.expiredDetail", "Your trial or subscription has ended. Subscribe for %@ to turn layout fixing back on.", Pricing.Plans), DS.GWarning, DS.Hot);
        }
    }

    // MARK: Message + misc
    private UIElement? Message()
    {
        // An error outranks the info note, so at most one message is shown.
        if (License.LastError is { } err) return Note(DS.GWarning, err, DS.Danger);
        if (info is { } i) return Note(DS.GCheck, i, DS.Success);
        return null;
    }

    private static UIElement Note(string glyph, string text, Color color)
    {
        var mark = DS.Glyph(glyph, 12, DS.B(color));
        mark.Margin = new Thickness(0, 2, 8, 0);
        mark.VerticalAlignment = VerticalAlignment.Top;
        var row = new DockPanel();
        DockPanel.SetDock(mark, Dock.Left);
        row.Children.Add(mark);
        row.Children.Add(DS.Text(text, 11.5, color: DS.B(color), wrap: true));
        return row;
    }

    private static TextBlock BusyText()
    {
        var t = DS.Caption(L.T("acct.working", "Working…"), 11.5);
        t.HorizontalAlignment = HorizontalAlignment.Right;
        t.VerticalAlignment = VerticalAlignment.Center;
        return t;
    }

    /// <summary>
    /// Styled to match the PasswordBox in SignUpCard, plus vertical centering of the text.
    /// </summary>
    private static TextBox Field() => new()
    {
        FontFamily = DS.Font,
        FontSize = 13,
        Padding = new Thickness(10, 7, 10, 7),
        Background = DS.FieldFill,
        Foreground = DS.Primary,
        BorderBrush = DS.Hairline,
        BorderThickness = new Thickness(1),
        VerticalContentAlignment = VerticalAlignment.Center,
    };
}
