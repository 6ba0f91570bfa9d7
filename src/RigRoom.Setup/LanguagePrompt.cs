namespace RigRoom.Setup;

internal static class LanguagePrompt
{
    // The languages RigRoom's own window knows (DesktopLocalization), each named in itself.
    internal static readonly IReadOnlyList<KeyValuePair<string, string>> Languages = new[]
    {
        new KeyValuePair<string, string>("ko", "한국어"),
        new KeyValuePair<string, string>("en", "English"),
        new KeyValuePair<string, string>("zh", "中文"),
        new KeyValuePair<string, string>("ja", "日本語"),
        new KeyValuePair<string, string>("es", "Español"),
        new KeyValuePair<string, string>("fr", "Français"),
        new KeyValuePair<string, string>("de", "Deutsch"),
        new KeyValuePair<string, string>("pt", "Português"),
        new KeyValuePair<string, string>("ru", "Русский"),
        new KeyValuePair<string, string>("id", "Bahasa Indonesia"),
        new KeyValuePair<string, string>("vi", "Tiếng Việt"),
        new KeyValuePair<string, string>("th", "ไทย"),
    };

    /// <summary>Asks for the setup language; the language code, or null when cancelled.</summary>
    public static string? SelectLanguage()
    {
        using var form = new Form
        {
            Text = "RigRoom Setup",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            StartPosition = FormStartPosition.CenterScreen,
            ClientSize = new Size(320, 112),
        };
        var choice = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(16, 20), Width = 288 };
        foreach (var language in Languages) choice.Items.Add(language.Value);
        choice.SelectedIndex = DefaultIndex(System.Globalization.CultureInfo.CurrentUICulture.Name);
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(128, 68), Width = 84 };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(220, 68), Width = 84 };
        form.Controls.AddRange(new Control[] { choice, ok, cancel });
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        return form.ShowDialog() == DialogResult.OK ? Languages[choice.SelectedIndex].Key : null;
    }

    private static int DefaultIndex(string culture)
    {
        var code = culture.Split('-', '_')[0].ToLowerInvariant();
        for (var index = 0; index < Languages.Count; index++)
            if (Languages[index].Key == code) return index;
        return 1;
    }
}
