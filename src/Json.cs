/*
 * Wraps JavaScriptSerializer with raised limits (64 MiB of JSON, nesting depth 100) for reading,
 * writing and deep copying objects. Copy is a serialize and deserialize round trip, so
 * ScriptIgnore properties are not carried over. Writes go through AtomicText, which writes a
 * uniquely named temp file beside the target and then swaps it in.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace ZenteVel
{
 public static class Json
 {
 public static JavaScriptSerializer Serializer()
 {
 return new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024, RecursionLimit = 100 };
 }
 public static string Stringify(object obj){ return Serializer().Serialize(obj); }
 public static T Read<T>(string path){ return Serializer().Deserialize<T>(File.ReadAllText(path, Encoding.UTF8)); }
 public static T Copy<T>(T obj){ return Serializer().Deserialize<T>(Stringify(obj)); }
 public static void Write(string path, object obj){ AtomicText(path, Stringify(obj)); }
 public static void AtomicText(string path, string value)
 {
 path = Path.GetFullPath(path);
 Directory.CreateDirectory(Path.GetDirectoryName(path));
 string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
 try
 {
 File.WriteAllText(temp, value, new UTF8Encoding(false));
 if (File.Exists(path))
 {
 string backup = path + ".bak";
 // Replace keeps the old file as .bak and ignores metadata merge errors; the backup is then
 // deleted on a best-effort basis. Where Replace is unsupported, the file is overwritten by
 // copying.
 try { File.Replace(temp, path, backup, true); try { File.Delete(backup); } catch { } }
 catch (PlatformNotSupportedException) { File.Copy(temp, path, true); File.Delete(temp); }
 }
 else File.Move(temp, path);
 }
 finally { if (File.Exists(temp)) File.Delete(temp); }
 }
 }
}
