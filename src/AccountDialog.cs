/*
 * Shows a fixed-size modal form that collects an account name and password and records which of
 * its two buttons closed it. Either button sets Action, sets DialogResult to OK and closes the
 * form, so callers should read Account, Password and Action after an OK result. If the form is
 * closed any other way, Action keeps its default value, Login.
 */
using System.Drawing;
using System.Windows.Forms;

namespace GarroTia;

public sealed class AccountDialog : Form
{
    private readonly TextBox _account = new();
    private readonly TextBox _password = new();

    /// <summary>
    /// The account name is trimmed, but Password is returned exactly as typed, so leading or
    /// trailing spaces are part of the password.
    /// </summary>
    public string Account => _account.Text.Trim();
    public string Password => _password.Text;
    public AccountDialogAction Action { get; private set; }

    /// <summary>
    /// suggestedAccount prefills the account box, and the user can still edit it.
    /// </summary>
    public AccountDialog(string suggestedAccount)
    {
        Text = "SoldeVik Hesabı";
        ClientSize = new Size(420, 250);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.FromArgb(10, 15, 23);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 10);

        Controls.Add(new Label { Text = "SoldeVik hesabı", AutoSize = true, Location = new Point(28, 24), Font = new Font("Segoe UI Semibold", 15, FontStyle.Bold) });
        Controls.Add(new Label { Text = "Hesap adı", AutoSize = true, Location = new Point(28, 70), ForeColor = Color.FromArgb(150, 165, 186) });
        _account.Location = new Point(28, 92); _account.Size = new Size(364, 28); _account.Text = suggestedAccount; Controls.Add(_account);
        Controls.Add(new Label { Text = "Şifre", AutoSize = true, Location = new Point(28, 130), ForeColor = Color.FromArgb(150, 165, 186) });
        _password.Location = new Point(28, 152); _password.Size = new Size(364, 28); _password.UseSystemPasswordChar = true; Controls.Add(_password);

        var register = new Button { Text = "HESAP OLUŞTUR", Location = new Point(28, 198), Size = new Size(160, 34) };
        register.Click += (_, _) => { Action = AccountDialogAction.Register; DialogResult = DialogResult.OK; Close(); };
        Controls.Add(register);
        var login = new Button { Text = "GİRİŞ", Location = new Point(232, 198), Size = new Size(160, 34) };
        login.Click += (_, _) => { Action = AccountDialogAction.Login; DialogResult = DialogResult.OK; Close(); };
        Controls.Add(login);
        // Pressing Enter triggers login, not register.
        AcceptButton = login;
    }
}

public enum AccountDialogAction { Login, Register }
