/*
 * Turns a base64 JSON template into a base64 launch capsule whose install folders all sit under
 * one parent folder. Bind checks the manifest pin, decodes the template and resolves the parent:
 * the given one, or WorkLinkV02 under local application data when the given string is empty. It
 * adds the derived roots to the template's recipe, and a recipe carrying bootstrapV2 is also
 * switched to online-only reads with fixed limits. The program section repeats the roots with the
 * parent, program folder and pin, and the output keeps only the template's serverOrigin beside
 * them.
 */
using System;
using System.Collections.Generic;
using System.IO;

internal static class CompiledWindowRoots
{
    public static string Bind(string templateBase64, string proofParentBase64, string manifestSha256)
    {
        // The pin must be exactly 64 lowercase hex characters; uppercase or surrounding whitespace
        // fails before any decoding.
        if (!System.Text.RegularExpressions.Regex.IsMatch(manifestSha256, "\\A[0-9a-f]{64}\\z"))
            throw new InvalidDataException("Program manifest pin invalid.");
        // The 131072-character limit applies both to the template read here and to the capsule
        // written at the end, and going over either throws.
        var serializer = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 131072 };
        var capsule = serializer.Deserialize<Dictionary<string, object>>(
            System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(templateBase64)));
        string proofParent = proofParentBase64.Length == 0
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WorkLinkV02")
            : System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(proofParentBase64));
        // A relative parent resolves against the current directory, so every root below is
        // absolute.
        proofParent = Path.GetFullPath(proofParent);
        string[] forbidden = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WorkLink"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WorkLink"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "OneDrive")
        };
        var roots = new Dictionary<string, object>
        {
            { "keyRoot", Path.Combine(proofParent, "keys") },
            { "dataRoot", Path.Combine(proofParent, "data") },
            { "backupRoot", Path.Combine(proofParent, "backup") },
            { "privateProfileKeyRoot", Path.Combine(proofParent, "private-profiles") },
            { "forbiddenRoots", forbidden }
        };
        // The template must hold an object under recipe, and Add throws if that object already has
        // a roots entry.
        var recipe = (Dictionary<string, object>)capsule["recipe"];
        recipe.Add("roots", roots);
        object value;
        if (recipe.TryGetValue("bootstrapV2", out value))
        {
            var bootstrap = (Dictionary<string, object>)value;
            recipe["installationMode"] = "online-only";
            bootstrap["bootstrapV2ApplyEnabled"] = false;
            bootstrap["onlinePartialReadsEnabled"] = true;
            bootstrap["onlineReadStoreEnabled"] = true;
            recipe["limits"] = new Dictionary<string, object>
            {
                { "maxFiles", 50000 },
                { "maxDirectories", 4096 },
                { "maxFileBytes", 8589934592L },
                { "maxTotalBytes", 68719476736L },
                { "maxDatabaseBytes", 17179869184L }
            };
        }
        // Starts as a copy of the roots entries, sharing the same forbidden array.
        var program = new Dictionary<string, object>(roots)
        {
            { "allowedInstallParent", proofParent },
            { "programRoot", Path.Combine(proofParent, "program") },
            { "expectedManifestSha256", manifestSha256 }
        };
        var outer = new Dictionary<string, object>
        {
            { "format", "worklink-v02-windows-launch-capsule-v1" },
            { "program", program },
            { "recipe", recipe },
            { "serverOrigin", capsule["serverOrigin"] }
        };
        return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(serializer.Serialize(outer)));
    }
}
