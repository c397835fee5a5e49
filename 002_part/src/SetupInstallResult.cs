using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.ConstrainedExecution;

/// <summary>
/// Outcome of one install: the installed program's path and desktop shortcut result.
/// </summary>
internal sealed class SetupInstallResult
{
    internal string Exe;
    internal SetupShortcuts.Result Desktop;
}
