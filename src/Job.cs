/*
 * Describes one print job, either a single source file or a non-empty list of photo paths,
 * together with its print options and flags for following an order or profile. Properties marked
 * ScriptIgnore hold runtime state and are left out of JSON. The constructor sets the defaults:
 * enabled, "pending", group "auto", and following order copies and profile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace ZenteVel
{
 public sealed class Job
 {
 public string Id {get;set;}
 public string SourcePath {get;set;}
 public List<string> PhotoPaths {get;set;}
 [ScriptIgnore]
 public bool IsPhotoAlbum { get { return PhotoPaths != null && PhotoPaths.Count > 0; } }
 public bool Enabled {get;set;}
 public PrintOptions Options {get;set;}
 public string GroupOverride { get; set; }
 public bool FollowOrderCopies { get; set; }
 public bool FollowProfile { get; set; }
 private bool? followDuplex;
 private bool? followDirection;
 /// <summary>
 /// Until set explicitly, FollowDuplex and FollowDirection return FollowProfile; the nullable
 /// fields keep that difference. Serialization writes the resolved value, so a job read back from
 /// JSON has both set explicitly.
 /// </summary>
 public bool FollowDuplex { get { return followDuplex ?? FollowProfile; } set { followDuplex = value; } }
 public bool FollowDirection { get { return followDirection ?? FollowProfile; } set { followDirection = value; } }
 [ScriptIgnore]
 public string LastPrintState { get; set; }
 [ScriptIgnore]
 public string LastPrintDetails { get; set; }
 public bool RequireClassification { get; set; }
 [ScriptIgnore]
 public CountResult Result {get;set;}
 [ScriptIgnore]
 public string Status {get;set;}
 [ScriptIgnore]
 public string Error {get;set;}
 [ScriptIgnore]
 public int Revision {get;set;}
 [ScriptIgnore]
 public string Name { get { return IsPhotoAlbum ? "مجموعة صور (" + PhotoPaths.Count + ")" : Path.GetFileName(SourcePath); } }
 [ScriptIgnore]
 public bool IsPowerPoint { get { return Sources.IsPowerPoint(SourcePath); } }
 public Job()
 {
 // The "N" format gives 32 hex digits with no hyphens.
 Id = Guid.NewGuid().ToString("N");
 SourcePath = string.Empty;
 Enabled = true;
 Options = new PrintOptions();
 Status = "pending";
 GroupOverride = "auto";
 FollowOrderCopies = true;
 FollowProfile = true;
 }
 }
}
