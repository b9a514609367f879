using System.Text.Json;

namespace ValsaVo.Desktop;

/// <summary>Where the server is and the key it asks for; read from settings.json beside the program.</summary>
public sealed record ClientSettings(string ServerUrl, string? ApiKey)
{
    public static ClientSettings Load() =>
        JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json")),
            new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
}

public static class Program
{
    [STAThread]
    public static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm(new Api(ClientSettings.Load())));
    }
}
