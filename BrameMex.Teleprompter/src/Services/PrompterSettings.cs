/*
 * Holds every user preference as one object serialized to settings.json. Load reads the file with
 * the shared Json options. Repair then replaces null sections, restores required defaults and
 * brings key bindings up to the current table version, so callers can use each section without
 * null checks. A file that cannot be read is logged and copied aside, and defaults take its place.
 * Save writes to a temporary file and moves it over the old one.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using BrameMex.Teleprompter.Engine;
using BrameMex.Teleprompter.Engine.Import;
using BrameMex.Teleprompter.Engine.Script;
using BrameMex.Teleprompter.Engine.Voice;

namespace BrameMex.Teleprompter.Services;

/// <summary>All preferences, saved between runs as settings.json in the program's data folder.</summary>
public sealed class PrompterSettings
{
    /// <summary>
    /// Load and Save share these options. Enums are written by name rather than number, and numbers
    /// quoted as strings are accepted on reading. AllowNamedFloatingPointLiterals is what lets
    /// MainLeft and MainTop round-trip their NaN default, since writing NaN without it throws.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new JsonSerializerOptions
    {
        WriteIndented = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.AllowNamedFloatingPointLiterals,
        Converters = {new JsonStringEnumConverter()},
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    /// <summary>
    /// This is settable, and Load and Save each read it at call time. Save creates the containing
    /// folder when it is missing.
    /// </summary>
    public static string FilePath { get; set; } = Path.Combine(TeleprompterInfo.DataFolder, "settings.json");

    /// <summary>Whether settings was on disk before this run (a first run has not).</summary>
    [JsonIgnore]
    public bool FileExisted { get; private set; }

    /// <summary>The setup checklist version last confirmed, so the first run's full pass guides once.</summary>
    public int SetupChecklistDone { get; set; }

    /// <summary>The running version when each update notice was last confirmed.</summary>
    public string LastSeenVersion { get; set; }
    /// <summary>Keys of notices the user has confirmed.</summary>
    public List<string> DismissedNotices { get; set; } = new List<string>();
    public bool CheckOnline { get; set; } = true;
    public bool CheckForUpdates { get; set; } = true;
    /// <summary>The releases feed override.</summary>
    public string UpdateFeed { get; set; } = "";
    public double WindowScale { get; set; } = 1.0;
    public bool HideStruck { get; set; }
    /// <summary>The KeyMap table version the saved bindings were made under; see KeyMap.Repair.</summary>
    public int KeysVersion { get; set; }

    public LookSettings Look { get; set; } = new LookSettings();
    public List<NamedLook> SavedLooks { get; set; } = new List<NamedLook>();
    /// <summary>
    /// These defaults apply only when the file lacks the whole dictionary. When the saved
    /// dictionary is missing single classes, Repair adds them.
    /// </summary>
    public Dictionary<TextClass, ClassView> PrompterFilters { get; set; } = DefaultPrompterFilters();
    public Dictionary<TextClass, ClassView> PreviewFilters { get; set; } = DefaultPreviewFilters();

    public MarkupOptions Markup { get; set; } = new MarkupOptions();
    public ImportOptions Import { get; set; } = new ImportOptions();

    public ScrollSettings Scroll { get; set; } = new ScrollSettings();
    /// <summary>
    /// Repair restores this single output whenever the saved list is null or empty, so at least one
    /// output is always present after loading.
    /// </summary>
    public List<OutputSettings> Outputs { get; set; } = new List<OutputSettings> {new OutputSettings {Name = "Prompter 1"}};
    public VoiceSettings Voice { get; set; } = new VoiceSettings();
    public RemoteSettings Remote { get; set; } = new RemoteSettings();
    public List<KeyBindingSetting> Keys { get; set; } = KeyMap.Defaults();

    public string LibraryFolder { get; set; } = TeleprompterInfo.DefaultLibrary;
    public List<string> RecentFiles { get; set; } = new List<string>();
    public string LastFile { get; set; } = "";
    /// <summary>script path -> saved play position.</summary>
    public Dictionary<string, string> Positions { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public bool ReopenLastScript { get; set; } = true;

    public double EditorFontSize { get; set; } = 14;
    public bool EditorMono { get; set; }
    public bool SpellCheck { get; set; } = true;
    public bool PreviewMirrored { get; set; }

    /// <summary>
    /// NaN marks an unset window position, and the Json options allow it to be written and read as
    /// a named literal.
    /// </summary>
    public double MainLeft { get; set; } = double.NaN;
    public double MainTop { get; set; } = double.NaN;
    public double MainWidth { get; set; } = 1500;
    public double MainHeight { get; set; } = 900;
    public bool MainMaximized { get; set; }
    public double LeftPanelWidth { get; set; } = 300;
    public double RightPanelWidth { get; set; } = 480;
    public int LeftTab { get; set; }
    public int RightTab { get; set; }

    public static Dictionary<TextClass, ClassView> DefaultPrompterFilters() => new Dictionary<TextClass, ClassView>
    {
        [TextClass.Spoken] = ClassView.Show,
        [TextClass.Cue] = ClassView.Dim,
        [TextClass.Direction] = ClassView.Hide,
        [TextClass.Image] = ClassView.Show,
        [TextClass.Video] = ClassView.Show,
        [TextClass.Audio] = ClassView.Show,
        [TextClass.Struck] = ClassView.Hide,
    };

    public static Dictionary<TextClass, ClassView> DefaultPreviewFilters() => new Dictionary<TextClass, ClassView>
    {
        [TextClass.Spoken] = ClassView.Show,
        [TextClass.Cue] = ClassView.Show,
        [TextClass.Direction] = ClassView.Show,
        [TextClass.Image] = ClassView.Show,
        [TextClass.Video] = ClassView.Show,
        [TextClass.Audio] = ClassView.Show,
        [TextClass.Struck] = ClassView.Hide,
    };

    /// <summary>
    /// Only the four exception types listed in the catch fall back to defaults; any other exception
    /// propagates to the caller.
    /// </summary>
    public static PrompterSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // A file holding only the JSON literal null deserializes to null, skips this
                // branch and falls through to the defaults below.
                PrompterSettings? loaded = JsonSerializer.Deserialize<PrompterSettings>(File.ReadAllText(FilePath), Json);
                if (loaded != null)
                {
                    loaded.FileExisted = true;
                    return loaded.Repair();
                }
            }
        }
        catch (Exception ex) when (ex is IOException || ex is JsonException || ex is UnauthorizedAccessException || ex is NotSupportedException)
        {
            // a broken settings file is worth a log line; defaults are the fallback
            AppLog.Error("reading the settings", ex);
            // A copy of the unreadable file is kept next to it, overwriting any earlier copy,
            // before a later Save replaces settings.json with defaults. A failed copy is ignored.
            try { File.Copy(FilePath, FilePath + ".unreadable", overwrite: true); } catch (Exception copy) when (copy is IOException or UnauthorizedAccessException) { }
        }
        // File.Exists is checked again here, so FileExisted is true when a file existed but was
        // unreadable or held null. It is false only when no file exists.
        return new PrompterSettings {FileExisted = File.Exists(FilePath)}.Repair();
    }

    /// <summary>
    /// Keys absent from the file keep their initializer values, but keys explicitly set to null
    /// arrive as null, so each section is rebuilt when null. This runs for loaded settings and
    /// fresh defaults alike.
    /// </summary>
    private PrompterSettings Repair()
    {
        Look ??= new LookSettings();
        Scroll ??= new ScrollSettings();
        Voice ??= new VoiceSettings();
        Remote ??= new RemoteSettings();
        Markup ??= new MarkupOptions();
        Import ??= new ImportOptions();
        SavedLooks ??= new List<NamedLook>();
        RecentFiles ??= new List<string>();
        DismissedNotices ??= new List<string>();
        // Null entries and entries with an empty DeviceId are dropped from the screen device list,
        // and a null list becomes empty.
        Remote.ScreenDevices = Remote.ScreenDevices?.Where(d => d != null && d.DeviceId.Length > 0).ToList()
            ?? new List<RemoteScreenSetting>();
        // A blank computer id is replaced with a new GUID written as 32 hex digits without
        // hyphens. The new id is kept across runs only once Save runs.
        if (string.IsNullOrWhiteSpace(Remote.ComputerId)) Remote.ComputerId = Guid.NewGuid().ToString("N");
        // The dictionary is rebuilt with a case-insensitive comparer because the deserializer
        // creates its own with the default one. A position saved under C:\Scripts\A.txt is then
        // found for c:\scripts\a.txt.
        Positions = new Dictionary<string, string>(Positions ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
        if (Outputs is not {Count: > 0}) Outputs = new List<OutputSettings> {new OutputSettings {Name = "Prompter 1"}};
        // TryAdd keeps the user's saved view for each class and only adds classes missing from the
        // file.
        foreach (var (cls, view) in DefaultPrompterFilters()) PrompterFilters.TryAdd(cls, view);
        foreach (var (cls, view) in DefaultPreviewFilters()) PreviewFilters.TryAdd(cls, view);
        // Struck text is always hidden in both views, whatever the file says.
        PrompterFilters[TextClass.Struck] = ClassView.Hide;
        PreviewFilters[TextClass.Struck] = ClassView.Hide;
        // The presets list must hold exactly nine entries. Null or any other count is replaced
        // with the presets of a fresh ScrollSettings.
        if (Scroll.Presets is not {Count: 9}) Scroll.Presets = new ScrollSettings().Presets;
        // The saved bindings are passed with the table version they were made under. The version
        // is then stamped with the current one, so the next load repairs from there.
        Keys = KeyMap.Repair(Keys, KeysVersion);
        KeysVersion = KeyMap.KeysVersion;
        // A nonempty rule list only loses its null entries; an empty or null list is replaced with
        // the default commands.
        Voice.CommandRules = Voice.CommandRules is {Count: > 0} ? Voice.CommandRules.Where(r => r != null).ToList()
            : VoiceCommands.Defaults();
        if (string.IsNullOrWhiteSpace(Voice.ScratchPhrase)) Voice.ScratchPhrase = "scratch that";
        if (string.IsNullOrWhiteSpace(LibraryFolder)) LibraryFolder = TeleprompterInfo.DefaultLibrary;
        return this;
    }

    public void Save()
    {
        // a failed write only costs this run's changes; say so rather than dropping a logged error
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Writing to a side file and then moving it over settings.json means a failure partway
            // through the write leaves the previous file whole.
            string tmp = FilePath + ".tmp";
            using (FileStream file = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(file, this, Json);
                // Flush(true) pushes the bytes through to the disk before the move, not only into
                // the operating system's cache.
                file.Flush(true);
            }
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            AppLog.Error("saving the settings", ex);
        }
    }
}
