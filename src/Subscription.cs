/*
 * Keeps this Windows user's activation record: a random secret, shop name, phone and the last
 * server-signed permit, sealed with DPAPI for the current user and stored as base64 in
 * subscription.bin. Load reads or creates that record once, and Verify checks the permit's RSA
 * SHA-256 signature, its identity and device hashes, its timestamps and its policy rules. State
 * works out the status from the permit and a clock that cannot run behind the server's issue time,
 * and View turns that status into text for the dialog. Sync posts to the service, checks the reply
 * against a fresh nonce and saves it. Gate guards the shared static state, and Network puts Sync
 * and ResetBinding one after another.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace ZenteVel {
/// <summary>
/// Mirrors the signed JSON payload. issued, until and end are Unix seconds: until is how long the
/// app may run without contacting the service, and end is the end of the paid or trial period.
/// cents is the price in hundredths.
/// </summary>
internal sealed class Permit { public int v {get;set;} public int policyVersion {get;set;} public string purpose {get;set;}
 public string identity {get;set;} public string device {get;set;} public string nonce {get;set;} public string state {get;set;}
 public string account {get;set;} public string @ref {get;set;} public long issued {get;set;} public long end {get;set;} public long until {get;set;} public int cents {get;set;} public int months {get;set;} public string payment {get;set;} public string business {get;set;} }
/// <summary>
/// The record that gets persisted. receivedWall is the local wall time when the permit arrived.
/// lastWall and lastServer are the highest local and server-estimated times seen so far; they are
/// used to detect a clock turned back and to keep the trusted clock from going backwards.
/// </summary>
internal sealed class SubscriptionFile { public string secret {get;set;} public string name {get;set;} public string phone {get;set;} public bool requested {get;set;}
 public SignedPermit permit {get;set;} public long receivedWall {get;set;} public long lastWall {get;set;} public long lastServer {get;set;} }
/// <summary>
/// A flat snapshot for the UI. State sets Active, which is true only for the trial and paid states.
/// </summary>
internal sealed class SubscriptionView { public bool Active; public string State, Title, Reference, Account, Name, Phone, Details, Offer; }

internal static class Subscription {
 /// <summary>
 /// SyncIntervalSeconds is 259200 (three days) and TrialLimitSeconds is 864000 (ten days).
 /// LatestTimestamp is the upper bound that Verify accepts for until and end.
 /// </summary>
 const int SecondsPerDay = 86400, SyncIntervalSeconds = 72 * 3600, TrialLimitSeconds = 10 * 24 * 3600, PermitPolicyVersion = 5; const long LatestTimestamp = 253402214399;
 /// <summary>
 /// Gate guards file, grant and the clock anchors. Clock is a monotonic stopwatch that changes to
 /// the system clock do not affect. Entropy is passed to DPAPI on both Protect and Unprotect, so
 /// changing it makes every saved file unreadable.
 /// </summary>
 static readonly object Gate = new object(), Network = new object(); static readonly Stopwatch Clock = Stopwatch.StartNew(); static readonly byte[] Entropy =
  Encoding.UTF8.GetBytes("maher-paid-v1|yKjpvEPWxS+wL4+eOD4HcRxWeHPbPUTQ3WbmuqCb9V0Cy9ORSC3T15EImlpu0VMzDOGf7w3RV8jQQMqJbUN/AkmXB3rFSvRZJlg9+Ao73fjcgv4pPFWp3GYQQJZmYB+cgXXyP2PIgrAiIOsBRxkCdpvLEBbxxqY3BPZGTkseRkUR30GvCHlzWvzWz+fT8f7cE9EB/CZ/cwTjPsR8pKSFk9E2wPEOXe6hqfwg4ZWSYL1zd4sLliILCl8HQTpkmPOUN/p7NZUGRVU2ny488GNeO/USEWVzhA3YUcHR0MQEJ8mDe6JGomcTGox0FbYdjmKqAjRWyqUbq//cAAbG7nxyLMoNHGRKVLQ2vMHTzWtRna4uVXeHXJswB2A+Y+ZPAlQmdQvtu0zvBanpQ3A+cnSz4Dq9lCLbjVjCObj8JRYhluQprKoJIUU7DiFrnWTJIC1YDohnzlWngUuKLSokih/lJ4NxlsYMgydIHoaw3XmxIojZwrANF5HunCMHtRRGt4vL");
 static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
 /// <summary>
 /// startServer and startTicks pair an estimated server time with a stopwatch reading. TrustedNow
 /// advances the server time from that pair.
 /// </summary>
 static SubscriptionFile file; static Permit grant; static string device, networkNote=""; static long startServer, startTicks;
 static string StorePath { get { return Path.Combine(AppPaths.Root, "subscription.bin"); } }
 /// <summary>
 /// Local UTC seconds taken from the system clock, which the user can change.
 /// </summary>
 static long Wall { get { return (long)(DateTime.UtcNow - Epoch).TotalSeconds; } }
 /// <summary>
 /// Gives lowercase hex with no separators, for example bytes AB 01 become "ab01".
 /// </summary>
 static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }
 /// <summary>
 /// Gives 2n hex characters, so RandomHex(32) gives the 64-character secret that Load checks for.
 /// </summary>
 static string RandomHex(int n) { var b=new byte[n]; using(var r=RandomNumberGenerator.Create()) r.GetBytes(b); return Hex(b); }
 static string Hash(string text) { using(var sha=SHA256.Create()) return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(text))); }
 static string DeviceId() {
  // On a 64-bit OS the 64-bit registry view is opened explicitly, so a 32-bit process is not
  // redirected away from the real MachineGuid.
  var view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
  using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
  using (var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) {
   // A missing, unparsable or empty GUID stops activation with a UserError. The GUID is only ever
   // used after hashing with a fixed prefix.
   Guid id; if (key == null || !Guid.TryParse(Convert.ToString(key.GetValue("MachineGuid")), out id) || id == Guid.Empty) throw new UserError("تعذرت قراءة هوية جهاز ويندوز.");
   return Hash("maher-device-v1|" + id.ToString("D").ToLowerInvariant());
  }
 }
 /// <summary>
 /// Runs once per process, because a non-null file means the record is already loaded. The device
 /// hash is recomputed on each start, so a permit only verifies on the machine it was issued for.
 /// </summary>
 static void Load() { if (file != null) return; device = DeviceId();
  SubscriptionFile loaded = null;
  if (File.Exists(StorePath)) {
   // Bad base64, a DPAPI failure (for example a file sealed for another Windows user), bad JSON or
   // a secret that is not 64 characters long all become the same UserError. The file is left in
   // place, so the user has to rebind the device.
   try { byte[] sealed0 = Convert.FromBase64String(File.ReadAllText(StorePath));
    string text = Encoding.UTF8.GetString(ProtectedData.Unprotect(sealed0, Entropy, DataProtectionScope.CurrentUser));
    loaded = Json.Serializer().Deserialize<SubscriptionFile>(text); if (loaded == null || loaded.secret == null || loaded.secret.Length != 64) throw new FormatException();
   } catch (Exception) { throw new UserError("تعذر فتح بيانات التفعيل لهذا المستخدم. افتح «اشتراكي» وأعد ربط الجهاز."); }
  }
  file = loaded ?? new SubscriptionFile(){secret=RandomHex(32),name="",phone=""};
  // The stored permit is checked again without a nonce, because the nonce was already matched when
  // the permit was received.
  try { if (file.permit != null) grant = Verify(file.permit, null);
   // Starts from the highest server time that can be justified. For example, with issued=1000,
   // receivedWall=500, Wall=800 and lastServer=1200, this gives max(1200, 1000+300)=1300. A wall
   // clock turned back gives a negative difference, which is clamped to 0.
   startServer = grant == null ? 0 : Math.Max(file.lastServer, grant.issued + Math.Max(0, Wall - file.receivedWall));
   // A newly created record is saved at once so its secret stays the same across runs. The catch
   // clears file and grant so the next call runs Load again instead of using half-loaded state.
   startTicks = Clock.ElapsedMilliseconds; if (loaded == null) Save();
  } catch { file=null; grant=null; throw; }
 }
 /// <summary>
 /// JSON is sealed with DPAPI, encoded as base64 and written atomically, which is the reverse of
 /// the steps in Load.
 /// </summary>
 static void Save() { string sealed0 = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Stringify(file)),Entropy,DataProtectionScope.CurrentUser)); Json.AtomicText(StorePath,sealed0); }
 static Permit Verify(SignedPermit envelope, string expectedNonce) {
  // The payload length is limited before decoding. A null expectedNonce skips the nonce
  // comparison.
  if (envelope == null || string.IsNullOrEmpty(envelope.payload) || envelope.payload.Length > 12000) throw new UserError("استجابة تفعيل غير صالحة.");
  byte[] payload = Convert.FromBase64String(envelope.payload), signature = Convert.FromBase64String(envelope.signature);
  // Provider type 24 is the RSA and AES provider, which supports SHA-256 signatures. The key is
  // ephemeral and is not kept in the key container.
  var cipher = new CspParameters(24) { Flags = CspProviderFlags.CreateEphemeralKey };
  using (var rsa = new RSACryptoServiceProvider(cipher)) { rsa.PersistKeyInCsp = false;
   rsa.ImportParameters(new RSAParameters{Modulus=Convert.FromBase64String("yKjpvEPWxS+wL4+eOD4HcRxWeHPbPUTQ3WbmuqCb9V0Cy9ORSC3T15EImlpu0VMzDOGf7w3RV8jQQMqJbUN/AkmXB3rFSvRZJlg9+Ao73fjcgv4pPFWp3GYQQJZmYB+cgXXyP2PIgrAiIOsBRxkCdpvLEBbxxqY3BPZGTkseRkUR30GvCHlzWvzWz+fT8f7cE9EB/CZ/cwTjPsR8pKSFk9E2wPEOXe6hqfwg4ZWSYL1zd4sLliILCl8HQTpkmPOUN/p7NZUGRVU2ny488GNeO/USEWVzhA3YUcHR0MQEJ8mDe6JGomcTGox0FbYdjmKqAjRWyqUbq//cAAbG7nxyLMoNHGRKVLQ2vMHTzWtRna4uVXeHXJswB2A+Y+ZPAlQmdQvtu0zvBanpQ3A+cnSz4Dq9lCLbjVjCObj8JRYhluQprKoJIUU7DiFrnWTJIC1YDohnzlWngUuKLSokih/lJ4NxlsYMgydIHoaw3XmxIojZwrANF5HunCMHtRRGt4vL"),Exponent=Convert.FromBase64String("AQAB")});
   // The signature is checked before the payload is parsed as JSON.
   if (!rsa.VerifyData(payload,"SHA256",signature)) throw new UserError("تعذر التحقق من توقيع خدمة الاشتراكات."); }
  var p= Json.Serializer().Deserialize<Permit>(Encoding.UTF8.GetString(payload));
  // The permit must name the SHA-256 of the local secret and this device's hash. For trial or paid
  // permits the rule issued < until <= end must also hold.
  if (p==null || p.v!=1 || p.purpose!="maher-print-permit" || p.identity!=Hash(file.secret) || p.device!=device || (expectedNonce!=null && p.nonce!=expectedNonce) ||
   p.issued<=0 || p.until<p.issued || p.end<0 || p.until>LatestTimestamp || p.end>LatestTimestamp || (IsEntitled(p.state) && (p.end<p.until || p.until<=p.issued))) throw new UserError("التصريح لا يطابق هذا الجهاز أو مدة الاشتراك.");
  // Policies 3 to 5 allow offline use until end, so until must equal end, or equal issued when the
  // state is not entitled. A trial may last at most 3, 5 or 10 days for versions 3, 4 and 5: under
  // version 5, issued=0 with end=864001 is rejected. Any other version must be 0 or 2, with until
  // at most 72 hours after issued.
  if (WorksOfflineUntilEnd(p.policyVersion)) {
   int expectedWindow = p.policyVersion == 3 ? SyncIntervalSeconds : p.policyVersion == 4 ? 5 * SecondsPerDay : TrialLimitSeconds;
   if (IsEntitled(p.state) ? p.until != p.end || (p.state == "trial" && p.end - p.issued > expectedWindow) : p.until != p.issued) throw new UserError("مدة التصريح لا تطابق سياسة الاشتراك.");
  } else if (p.policyVersion != 0 && p.policyVersion != 2 || p.until - p.issued > 72L * 3600L) throw new UserError("سياسة التصريح غير مدعومة."); return p;
 }
 static bool WorksOfflineUntilEnd(int policyVersion) { return policyVersion==3 || policyVersion==4 || policyVersion==5; }
 static bool IsEntitled(string state) { return state=="trial" || state=="paid"; }
 /// <summary>
 /// Takes the larger of the stopwatch-advanced server time and issued plus the wall time elapsed
 /// since receipt. With startServer=1300 and 60 seconds elapsed the first value is 1360; with
 /// issued=1000 and 500 wall seconds elapsed the second is 1500, so the result is 1500. Turning the
 /// wall clock back therefore never lowers the result.
 /// </summary>
 static long TrustedNow() { if (grant==null) return 0; return Math.Max(startServer + (Clock.ElapsedMilliseconds-startTicks)/1000, grant.issued + Math.Max(0, Wall-file.receivedWall)); }
 /// <summary>
 /// Allows 120 seconds of drift before a clock turned back below the highest recorded wall time
 /// counts as tampering.
 /// </summary>
 static bool ClockBack() { return grant!=null && Wall+120 < Math.Max(file.receivedWall,file.lastWall); }
 /// <summary>
 /// The checks run in this order: no permit, a non-entitled state from the server, a clock turned
 /// back, the period ended, then the offline limit reached.
 /// </summary>
 static string State() { if (grant==null) return file.requested ? "connecting" : "new"; if (!IsEntitled(grant.state)) return grant.state; if (ClockBack()) return "clock"; long now=TrustedNow(); if (now>=grant.end) return "expired"; if (now>=grant.until) return "sync";
  // The high-water marks are saved only after one of them moves more than 60 seconds, which limits
  // how often the file is written.
  if (Wall>file.lastWall+60 || now>file.lastServer+60) { file.lastWall=Math.Max(file.lastWall,Wall); file.lastServer=Math.Max(now,file.lastServer); Save(); } return grant.state; }
 /// <summary>
 /// Any state not listed here falls through to the final "not activated" label.
 /// </summary>
 static string Label(string state) { return state=="trial"?"تجربة مجانية" : state=="paid"?"اشتراك مدفوع" : state=="expired"?"انتهت المدة" : state=="pending"?"بانتظار تأكيد الرقم" :
  state=="suspended"?"الاشتراك معلّق" : state=="cancelled"?"الاشتراك ملغى" : state=="released"?"فُك ربط الجهاز" : state=="declined"?"رُفض طلب الربط" : state=="sync"?"يلزم اتصال للتجديد" :
  state=="clock"?"حدّث وقت الجهاز ثم زامن" : state=="unlicensed"?"جاهز للاشتراك المدفوع" : state=="connecting"?"أعد إرسال طلب التفعيل" : "غير مفعّل"; }
 public static SubscriptionView View() { lock(Gate) { Load(); string state=State();
  string until = grant==null || grant.end<=0 ? "" : "نهاية الفترة  " + Epoch.AddSeconds(grant.end).ToLocalTime().ToString("yyyy/MM/dd  HH:mm", CultureInfo.InvariantCulture);
  string detail = until; if (!string.IsNullOrEmpty(networkNote)) detail += (detail.Length>0?"\r\n":"") + networkNote;
  // Price text divides cents by 100: 2500 shows as "25" and 1250 as "12.5". A negative cents value
  // shows the generic price line. The offline note depends on whether the policy allows offline
  // use until end.
  string offer = grant==null || grant.cents<0 ? "سعر الاشتراك لدى مكتبة ومطبعة طيبة." : "خطة المكتبة  " + ((decimal)grant.cents/100).ToString("0.##", CultureInfo.InvariantCulture) + " شيكل / " + grant.months + " شهرًا."; if (grant!=null && !string.IsNullOrWhiteSpace(grant.payment)) offer += "\r\n" + grant.payment; if (grant!=null && IsEntitled(state)) detail += WorksOfflineUntilEnd(grant.policyVersion) ? "\r\nتعمل دون إنترنت حتى نهاية الفترة. يحاول الماهر التحقق كل ٣ أيام عند توفر الاتصال." : "\r\nيستمر العمل دون اتصال حتى  " + Epoch.AddSeconds(grant.until).ToLocalTime().ToString("yyyy/MM/dd  HH:mm", CultureInfo.InvariantCulture);
  // The business name from the permit takes priority over the locally typed name.
  return new SubscriptionView(){State=state, Title=Label(state), Active=IsEntitled(state), Reference=grant==null?"":grant.@ref, Account=grant==null?"":grant.account, Name=grant!=null && !string.IsNullOrWhiteSpace(grant.business) ? grant.business : file.name, Phone=file.phone, Details=detail, Offer=offer};
 } }
 /// <summary>
 /// Printing and export call this check; it throws with the current status label while the state is
 /// not trial or paid.
 /// </summary>
 public static void RequireActive() { SubscriptionView v=View(); if (!v.Active) throw new UserError("تجهيز الملفات والطباعة وتصديرها يحتاج إلى اشتراك أو تجربة سارية. افتح «اشتراكي». الحالة الحالية  " + v.Title); }
 /// <summary>
 /// Returns false until the user has submitted a request. After that it returns true for no permit,
 /// an older policy, a non-entitled state or a clock turned back; otherwise it returns true once
 /// end is reached or three days have passed since issue.
 /// </summary>
 public static bool ShouldSync() { lock (Gate) { Load(); if (!file.requested) return false; if (grant == null || !WorksOfflineUntilEnd(grant.policyVersion) || !IsEntitled(grant.state)) return true; if (ClockBack()) return true; long now = TrustedNow(); return now >= grant.end || now - grant.issued >= SyncIntervalSeconds; } }
 static SignedPermit Post(string route, object values) {
  byte[] body = Encoding.UTF8.GetBytes(Json.Stringify(values));
  // The OR adds TLS 1.2 and keeps any protocols already enabled.
  var req=(HttpWebRequest)WebRequest.Create("https://almaher.example" + route); ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
  // Redirects are refused, and each phase times out after 6.5 seconds.
  req.Method="POST"; req.ContentType="application/json"; req.Timeout=6500; req.ReadWriteTimeout=6500; req.AllowAutoRedirect=false; req.ContentLength=body.Length;
  try { using(var rs=req.GetRequestStream()) rs.Write(body,0,body.Length);
   using(var res=(HttpWebResponse)req.GetResponse()) using(var rs=res.GetResponseStream()) using(var ms=new MemoryStream()){
    if (res.StatusCode!=HttpStatusCode.OK) throw new UserError("تعذر التحقق من خدمة الاشتراكات."); var buffer=new byte[1024]; int read;
    // The size limit is checked after each 1 KB chunk, so reading stops soon after 20000 bytes.
    while ((read=rs.Read(buffer,0,buffer.Length))>0) { ms.Write(buffer,0,read); if (ms.Length>20000) throw new UserError("استجابة أكبر من المتوقع."); }
    return Json.Serializer().Deserialize<SignedPermit>(Encoding.UTF8.GetString(ms.ToArray()));
   }
  } catch (WebException ex) { using (var res=ex.Response as HttpWebResponse) { if (res!=null && res.StatusCode==(HttpStatusCode)429) throw new UserError("طلبات كثيرة. انتظر قليلًا قبل إعادة المحاولة.");
   // Status codes 429, 400 and 409 get their own messages; every other WebException becomes the
   // generic connection message.
   if (res!=null && res.StatusCode==HttpStatusCode.BadRequest) throw new UserError("راجع اسم المكتبة ورقم واتساب مع مفتاح الدولة.");
   if (res!=null && res.StatusCode==HttpStatusCode.Conflict) throw new UserError("توجد بيانات مسجلة لهذا الجهاز. راسل طيبة إذا كنت تحتاج إلى إعادة الربط."); }
   throw new UserError("تعذر الاتصال بخدمة الاشتراكات. يمكنك تحديث الحالة عند عودة الاتصال."); }
 }
 /// <summary>
 /// Passing a name means registration, and phone must then be non-null because it is trimmed.
 /// Network keeps concurrent syncs apart.
 /// </summary>
 public static void Sync(string name=null, string phone=null) { lock(Network) {
  string nonce=RandomHex(16); string secret, dev, n2, p2; bool request;
  // The request flag is saved before contacting the service, so a failed call leaves the
  // "connecting" state to retry from.
  lock(Gate){ Load(); if(name!=null){ file.name=name.Trim(); file.phone=phone.Trim(); file.requested=true; Save(); } if(!file.requested) return;
   // Uses the request route when registering, when there is no permit or when the state is
   // unregistered, and the lease route otherwise. The values are copied under Gate so the network
   // call runs without holding it, and View can still run meanwhile.
   request = name != null || grant==null || grant.state=="unregistered"; secret=file.secret; dev=device; n2=file.name; p2=file.phone; }
  // The raw secret is sent, and the permit that comes back must carry its SHA-256 hash.
  try { object values = request ? (object)new { device=dev, identity=secret, nonce=nonce, name=n2, phone=p2, policyVersion=PermitPolicyVersion }
    : new { device=dev, identity=secret, nonce=nonce, policyVersion=PermitPolicyVersion };
   // Checking the reply against this call's nonce rejects a replayed older reply. A success resets
   // every clock anchor to the new issue time and the current wall time.
   var env=Post(request ? "/api/request" : "/api/lease", values); lock(Gate){ var p=Verify(env,nonce); grant=p; file.permit=env; startServer=p.issued; startTicks=Clock.ElapsedMilliseconds; file.receivedWall=file.lastWall=Wall; file.lastServer=p.issued; networkNote=""; Save(); }
  } catch(Exception ex) { lock(Gate) networkNote=ex.Message; throw; }
 } }
 /// <summary>
 /// A new secret means the earlier permits no longer match the identity. The locks are taken in the
 /// same order as in Sync, Network then Gate.
 /// </summary>
 public static void ResetBinding() { lock(Network){ lock(Gate){ device=DeviceId(); file=new SubscriptionFile(){secret=RandomHex(32),name="",phone=""}; grant=null; networkNote=""; Save(); } } }
 public static string ContactLink(SubscriptionView v) {
  // A null view gives only the greeting. The text is URL-encoded before it is appended.
  string text="مرحبًا مكتبة ومطبعة طيبة، بخصوص اشتراك الماهر في الطباعة." + (v==null ? "" : "\nاسم المكتبة " + v.Name + "\nمرجع الجهاز " + v.Reference + "\nرقم المكتبة " + v.Account);
  return "https://wa.me/000000000000?text=" + Uri.EscapeDataString(text);
 }

}
}
