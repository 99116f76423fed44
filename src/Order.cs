/*
 * Holds a saved print order and brings it to schema 2 before use. Normalize checks the limits on
 * jobs, copies and money. It repairs or fills in missing prices, defaults, profiles, ids and
 * options, and resets every job's run state. PricesFor picks a job's price book from its group
 * profile, falling back to the order's own prices.
 */
using System;
using System.Collections.Generic;
namespace ZenteVel{
public sealed class Order{
public int Schema{get;set;}
public string Customer{get;set;}
public string Notes{get;set;}
public decimal Extras{get;set;}
public decimal Discount{get;set;}
public PriceBook Prices{get;set;}
public PrintOptions Defaults{get;set;}
public GroupProfiles Profiles{get;set;}
public int GeneralCopies{get;set;}
public List<Job> Jobs{get;set;}
public Order(){Schema=2;Customer=string.Empty;Notes=string.Empty;Prices=new PriceBook();Defaults=new PrintOptions();Jobs=new List<Job>();Profiles=new GroupProfiles();GeneralCopies=1;}
/// <summary>
/// A null from the profile for this job's group means that group has no price book, so the
/// order-wide one is used.
/// </summary>
public PriceBook PricesFor(Job job){return Profiles.PricesFor(PageGroups.Kind(job))??Prices;}
public void Normalize(){
if(Schema!=1&&Schema!=2)throw new UserError("إصدار ملف الطلب غير مدعوم.");
var legacy=Schema==1;
if(Jobs==null||Jobs.Count>10000)throw new UserError("ملف الطلب غير صالح أو كبير جدًا.");
if(Prices==null)Prices=new PriceBook();Prices.Validate();
if(Defaults==null)Defaults=new PrintOptions();Defaults.Validate();
if(Profiles==null)Profiles=new GroupProfiles();Profiles.Normalize();
if(Profiles.A4Prices!=null&&Profiles.A4Prices.Currency!=Prices.Currency||Profiles.SlidePrices!=null&&Profiles.SlidePrices.Currency!=Prices.Currency||Profiles.PhotoPrices!=null&&Profiles.PhotoPrices.Currency!=Prices.Currency)throw new UserError("يجب توحيد عملة أسعار الواجهات مع عملة الطلب.");
if(GeneralCopies<1||GeneralCopies>100000)throw new UserError("عدد نسخ الطلب من 1 إلى 100000.");
var ids=new HashSet<string>();
foreach(var job in Jobs){
if(job==null||string.IsNullOrWhiteSpace(job.SourcePath))throw new UserError("يوجد مسار ملف غير صالح في الطلب.");
// A missing or repeated id is replaced with a new GUID, so every job id in the order ends up
// unique.
if(string.IsNullOrEmpty(job.Id)||!ids.Add(job.Id)){job.Id=Guid.NewGuid().ToString("N");ids.Add(job.Id);}
if(job.Options==null)job.Options=Defaults.Clone();job.Options.Validate();
// Schema 1 orders predate these flags, so they are switched off.
if(legacy){job.FollowOrderCopies=false;job.FollowProfile=false;job.RequireClassification=false;}
// Unknown group values and auto both become a4.
if(job.GroupOverride!="auto"&&job.GroupOverride!="a4"&&job.GroupOverride!="slides"&&job.GroupOverride!="photos")job.GroupOverride="a4";
if(job.GroupOverride=="auto")job.GroupOverride="a4";
job.RequireClassification=false;
if(job.PhotoPaths!=null){
if(job.PhotoPaths.Count==0||job.PhotoPaths.Count>10000||job.PhotoPaths.Exists(p=>string.IsNullOrWhiteSpace(p)||!PhotoAlbum.Supported(p)))throw new UserError("قائمة صور غير صالحة في الطلب.");
// The photo list is put in album order, and the first photo becomes the job's source path.
job.PhotoPaths=PhotoAlbum.Sort(job.PhotoPaths);job.SourcePath=job.PhotoPaths[0];
}
// Jobs that follow the order take its general copy count, overriding their own.
if(job.FollowOrderCopies)job.Options.Copies=GeneralCopies;
job.Status="pending";job.Result=null;job.Error=string.Empty;
}
if(Extras<0||Discount<0)throw new UserError("الإضافات والخصم لا يقبلان قيمًا سالبة.");
// Marks the order as upgraded only after every check has passed.
Schema=2;
}}
public sealed class OwnedProcess{public int Pid{get;set;}public long StartTicks{get;set;}}
}
