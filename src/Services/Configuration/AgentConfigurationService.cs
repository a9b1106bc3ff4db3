/*
 * Reads and rewrites the server certificate thumbprint in the appsettings.json that sits beside
 * the executing assembly. The update edits the raw JSON and ends the process, so the agent only
 * sees the new value after a restart, when the getter reads it.
 */
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace lorneZa.Services.Configuration
{
    public static class AgentConfigurationService
    {
        public static void UpdateServerCertificateThumbprint(string thumbPrint)
        {
            // An empty or whitespace-only thumbprint leaves the file untouched, and the method
            // returns normally.
            if (thumbPrint.Trim().Length > 0)
            {
                try
                {
                    var appSettingsFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!, "appsettings.json");
                    var jsonStr = File.ReadAllText(appSettingsFilePath);

                    // Values deserialized as object stay as JsonElement, so all other top-level
                    // settings are written back unchanged.
                    var options = JsonSerializer.Deserialize<Dictionary<string, object>>(jsonStr)!;
                    options["pelvaRiaServerThumbprint"] = thumbPrint;

                    jsonStr = JsonSerializer.Serialize(options, new JsonSerializerOptions { WriteIndented = true });
                    File.WriteAllText(appSettingsFilePath, jsonStr);

                    Console.WriteLine("pelvaRia Server certificate configured. You must restart the agent to apply changes.");
                    Console.WriteLine("Press any key to exit.");
                    Console.ReadKey();
                    // On success the method never returns, because it exits with code 0 after a
                    // key press. Failures are printed and then rethrown.
                    Environment.Exit(0);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("pelvaRia Agent encountered an error while attempting to update pelvaRia Server certificate thumbprint: " + ex.Message);
                    throw;
                }
            }
        }

        public static string GetServerCertificateThumbprint()
        {
            // The configuration is rebuilt on each call, and the file is required. A missing key
            // yields an empty string.
            var configuration = new ConfigurationBuilder()
                .SetBasePath(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!)
                .AddJsonFile("appsettings.json", optional: false)
                .Build();

            return configuration.GetValue<string>("pelvaRiaServerThumbprint", "")!;
        }
    }
}
