namespace RalteVik.Companion;

/// <summary>
/// Where user-editable companion files live: XDG_CONFIG_HOME/raltevik, or
/// ~/.config/raltevik when the variable is unset or empty.
/// </summary>
public static class ConfigDirectory
{
    public static string Default()
    {
        var configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // Whitespace counts as unset, and then ~/.config is used.
        var @base = string.IsNullOrWhiteSpace(configHome)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config")
            : configHome;
        return Path.Combine(@base, "raltevik");
    }
}
