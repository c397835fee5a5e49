/*
 * Binds a base64 JSON launch template to a per-user proof folder and a manifest hash, and returns
 * the result as a new base64 JSON capsule. The proof folder is used to derive the keys, data,
 * backup and private-profile roots. These roots are written both into the template's recipe and
 * into a separate program section. When the recipe carries a bootstrapV2 block, the recipe is also
 * switched to online-only mode with fixed size limits. Missing "recipe" or "serverOrigin" keys,
 * wrong value types, or an existing "roots" entry all throw instead of producing a capsule.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal static class CompiledWindowRoots {
  public static string Bind(string templateBase64,string proofParentBase64,string manifestSha256) {
    // Only exactly 64 lowercase hex characters pass; uppercase or a trailing newline are rejected.
    if(!Regex.IsMatch(manifestSha256,"\\A[0-9a-f]{64}\\z")) throw new InvalidDataException("Program manifest pin invalid.");
    // The 128 KiB cap applies to both the incoming template and the serialized capsule.
    var json=new JavaScriptSerializer{MaxJsonLength=128*1024};
    var template=json.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(Convert.FromBase64String(templateBase64)));
    // An empty argument selects LocalApplicationData\WorkLinkV02; otherwise the bytes are decoded
    // as a UTF-8 path.
    string proofParent=proofParentBase64.Length==0
      ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"WorkLinkV02")
      : Encoding.UTF8.GetString(Convert.FromBase64String(proofParentBase64));
    proofParent=Path.GetFullPath(proofParent);
    var forbidden=new[]{
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"WorkLink"),
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"WorkLink"),
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"OneDrive")};
    var roots=new Dictionary<string,object>{
      {"keyRoot",Path.Combine(proofParent,"keys")},
      {"dataRoot",Path.Combine(proofParent,"data")},
      {"backupRoot",Path.Combine(proofParent,"backup")},
      {"privateProfileKeyRoot",Path.Combine(proofParent,"private-profiles")},
      {"forbiddenRoots",forbidden}};
    var recipe=(Dictionary<string,object>)template["recipe"];
    recipe.Add("roots",roots);
    object bootstrapValue;
    // Any existing "limits" entry is replaced: 8 GiB per file, 64 GiB total and 16 GiB for the
    // database.
    if(recipe.TryGetValue("bootstrapV2",out bootstrapValue)){
      var bootstrapV2=(Dictionary<string,object>)bootstrapValue;
      recipe["installationMode"]="online-only";
      bootstrapV2["bootstrapV2ApplyEnabled"]=false;
      bootstrapV2["onlinePartialReadsEnabled"]=true;
      bootstrapV2["onlineReadStoreEnabled"]=true;
      recipe["limits"]=new Dictionary<string,object>{
        {"maxFiles",50000},
        {"maxDirectories",4096},
        {"maxFileBytes",8589934592L},
        {"maxTotalBytes",68719476736L},
        {"maxDatabaseBytes",17179869184L}
      };
    }
    // Copies every roots entry, including forbiddenRoots, before adding the install parent,
    // program root and expected manifest hash.
    var program=new Dictionary<string,object>(roots){
      {"allowedInstallParent",proofParent},
      {"programRoot",Path.Combine(proofParent,"program")},
      {"expectedManifestSha256",manifestSha256}};
    var capsule=new Dictionary<string,object>{
      {"format","worklink-v02-windows-launch-capsule-v1"},
      {"program",program},
      {"recipe",recipe},
      {"serverOrigin",template["serverOrigin"]}};
    return Convert.ToBase64String(Encoding.UTF8.GetBytes(json.Serialize(capsule)));
  }
}
