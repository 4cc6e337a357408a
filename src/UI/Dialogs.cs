namespace BravoMex;

/// <summary>A small form of labelled text fields with Save/Cancel; Save is only enabled while <see cref="CanSave"/> holds.</summary>
public class FieldsForm : Form
{
    protected readonly List<TextBox> Fields = new();
    protected readonly PillButton SaveButton = new() { Style = PillStyle.Navy, Radius = 10 };
    protected Func<bool> CanSave = () => true;

    protected FieldsForm(string title, params (string Label, string Value)[] fields)
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        BackColor = Theme.Surface;
        Font = Theme.Body(9.5f);
        int y = Theme.S(20), width = Theme.S(360);
        foreach (var (label, value) in fields)
        {
            Controls.Add(new Label { Text = label, AutoSize = true, Location = new Point(Theme.S(20), y), ForeColor = Theme.Muted });
            var box = new TextBox { Text = value, Location = new Point(Theme.S(20), y + Theme.S(22)), Width = width };
            box.TextChanged += (s, e) => SaveButton.Enabled = CanSave();
            Fields.Add(box);
            Controls.Add(box);
            y += Theme.S(62);
        }
        SaveButton.Text = Localization.T("common.save");
        SaveButton.SetBounds(Theme.S(20) + width - Theme.S(100), y + Theme.S(4), Theme.S(100), Theme.S(38));
        SaveButton.Click += (s, e) => { if (CanSave()) { DialogResult = DialogResult.OK; Close(); } };
        var cancel = new PillButton { Text = Localization.T("common.cancel"), Style = PillStyle.Ghost, Radius = 10, DialogResult = DialogResult.Cancel };
        cancel.SetBounds(SaveButton.Left - Theme.S(110), y + Theme.S(4), Theme.S(100), Theme.S(38));
        Controls.Add(SaveButton);
        Controls.Add(cancel);
        AcceptButton = SaveButton;
        CancelButton = cancel;
        ClientSize = new Size(width + Theme.S(40), y + Theme.S(62));
    }
}

public class RenameMissionForm : FieldsForm
{
    public string NewName => Fields[0].Text.Trim();

    public RenameMissionForm(string currentName) : base(Localization.T("rename.title"), (Localization.T("rename.label"), currentName))
    {
        CanSave = () => NewName.Length > 0;
        SaveButton.Enabled = CanSave();
    }
}

public class ProfileForm : FieldsForm
{
    public UserProfile Result => new()
    {
        FullName = Fields[0].Text.Trim(), Phone = Fields[1].Text.Trim(), Company = Fields[2].Text.Trim(), Address = Fields[3].Text.Trim(),
    };

    public ProfileForm(string email, UserProfile profile) : base(Localization.T("profile.title") + " - " + email,
        (Localization.T("profile.full_name"), profile.FullName), (Localization.T("profile.phone"), profile.Phone),
        (Localization.T("profile.company"), profile.Company), (Localization.T("profile.address"), profile.Address))
    {
    }
}
