/*
 * Holds the configuration and saved-state types for a membership client, plus two helpers. One
 * helper gives each service address its own installation identifier, kept encrypted on disk for
 * the current user. The other decides which server a relative API path is sent to. Most types are
 * plain field holders. MembershipDevice also has lowercase properties that read and write its
 * PascalCase fields under snake_case names.
 */
using System;
using System.Data;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Serialization;
namespace CreatorDesktop {
internal sealed class MembershipTrust{
 public string BaseUrl,LicenseKeyId,LicensePublicXml,ReleaseKeyId,ReleasePublicXml,ReleaseChannel,UpdateBaseUrl,ApprovalRootKeyId,ApprovalRootPublicXml,MinimumArtifactPolicy;
 public string[] DownloadHosts,AuthenticodePublishers;
 /// <summary>
 /// A null trust or a null channel gives "stable". Any value other than "stable" or "preview"
 /// throws rather than falling back.
 /// </summary>
 public static string Channel(MembershipTrust trust){string channel=trust==null?null:trust.ReleaseChannel;if(channel==null)return "stable";if(channel!="stable"&&channel!="preview")throw new InvalidDataException("更新频道配置无效，只支持stable或preview。");return channel;}
}
internal sealed class MembershipLocalState{public string InstallationId,AccountId,DeviceId,AccessToken,RefreshToken,SignedLicense;public DateTime LastUtc;public string AlipayAccount,AlipayPlan,AlipayKey,AlipayOrderId,OrderAccount,OrderPlan,OrderKey,OrderId;
 public string SignedVersionPolicy,VersionRuleHash;public long VersionRevision,VersionIssuedAt;public DateTime VersionLastUtc;public bool VersionPolicyRejected,ServerUpdateRequired;
 public string ClientInstanceId;public ulong SessionEpoch;public DateTime LoginChangedUtc;public long LastRefreshedAt,LicenseIssuedAt;public bool CreatorContractPrivacyAccepted;
 public long RejectedVersionRevision;public string RejectedClientVersion;public MembershipPendingDeviceChange[] PendingDeviceChanges;public bool StrictOnlineLeaseSeen;}
internal sealed class MembershipSigned{public string key_id,algorithm,payload,signature;}
internal sealed class MembershipLicense{public string account_id,device_id;public string[] features;public long issued_at,expires_at,authorization_version;public string lease_mode;public int lease_seconds;}
internal sealed class MembershipApiFailure:Exception{public int Status;public string Code;public int RetryAfterSeconds;public long LockedUntilUnix;public MembershipApiFailure(int status,string code,string message,int retryAfterSeconds=0,long lockedUntilUnix=0):base(message){Status=status;Code=code;RetryAfterSeconds=retryAfterSeconds;LockedUntilUnix=lockedUntilUnix;}}
/// <summary>
/// The lowercase properties id, device_label and this_device store into Id, Name and IsCurrent, so
/// data filled in under those names lands in the same fields.
/// </summary>
internal sealed class MembershipDevice{public string Id,Name;public bool Active,IsCurrent;public long Created;public bool? CanReactivate;public string id{get{return Id;}set{Id=value;}}public string device_label{get{return Name;}set{Name=value;}}public bool this_device{get{return IsCurrent;}set{IsCurrent=value;}}public string status,last_seen_at,revoked_at,finished_at;public bool this_email,capacity_counted;}
internal sealed class MembershipPendingDeviceChange{public string Account,Device,Key,InstallationId,ClientInstanceId,Operation,OperationId;public int StateCode;public ulong SessionEpoch;}
internal static class MembershipInstallationIdentity{
 /// <summary>
 /// Returns the same identifier on every later call for the same service base. A legacy value is
 /// adopted only when no identity file exists yet.
 /// </summary>
 public static string Resolve(string root,string service,string legacy){
  Uri serviceUri=new Uri(service);
  string serverBase=new Uri(serviceUri,"api/v1/").AbsoluteUri;
  string serverHash;using(SHA256 algorithm=SHA256.Create())serverHash=BitConverter.ToString(algorithm.ComputeHash(Encoding.UTF8.GetBytes(serverBase))).Replace("-","");
  Directory.CreateDirectory(root);
  string file=Path.Combine(root,serverHash+".bin");
  using(Mutex mutex=new Mutex(false,@"Local\TelleNorDevice-"+serverHash)){
   // Waits at most 10 seconds. An abandoned mutex still counts as acquired, so a crashed holder
   // does not block later callers.
   bool owned=false;try{owned=mutex.WaitOne(TimeSpan.FromSeconds(10));}catch(AbandonedMutexException){owned=true;}
   if(!owned)throw new IOException("设备身份正在更新，请稍后重试。");
   try{
    if(File.Exists(file)){
     string existing=Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file),null,DataProtectionScope.CurrentUser));
     // A file that is present but unreadable throws instead of minting a replacement, so the
     // existing device identity is never silently changed.
     Guid identity;if(!Guid.TryParseExact(existing,"N",out identity))throw new InvalidDataException("设备身份文件无效，未创建新设备。");
     return existing;
    }
    // The legacy value is kept only if it is exactly 32 hex digits in GUID "N" form. Otherwise a
    // new GUID is generated.
    Guid migrated;string identifier=Guid.TryParseExact(legacy,"N",out migrated)?legacy:Guid.NewGuid().ToString("N");
    string temp=file+"."+Guid.NewGuid().ToString("N")+".tmp";
    // Writing to a uniquely named temp file and then moving it means the final file appears only
    // once fully written. File.Move throws if the target already exists, and the finally block
    // removes any leftover temp file.
    try{File.WriteAllBytes(temp,ProtectedData.Protect(Encoding.UTF8.GetBytes(identifier),null,DataProtectionScope.CurrentUser));File.Move(temp,file);}
    finally{if(File.Exists(temp))File.Delete(temp);}
    return identifier;
   }finally{if(owned)mutex.ReleaseMutex();}
  }
 }
}
internal sealed class MembershipPasswordResetUnknown:InvalidOperationException{
 public MembershipPasswordResetUnknown(Exception cause):this("重置结果暂未确认。请返回登录页，用新密码核对；本窗口不会再次发送或提交重置。",cause){}
 public MembershipPasswordResetUnknown(string message,Exception cause):base(message,cause){}
}
internal sealed class AlipayOrder{public string id,status,payment_state,currency,plan_name;public long amount_minor,days,payment_expires;}
internal sealed class AlipayImage{public string image_base64,format;}
internal sealed class RememberedPassword{
 public string Email,Password;
}
internal static class MembershipRequestRoute{
 public static Uri Resolve(string membershipBase,string updateBase,string path,string method,bool authenticated){
  // Only two read paths qualify: the version-policy query for stable or preview, and
  // "client/releases/" followed by 32 lowercase hex digits. An uppercase release id, or a null
  // updateBase, sends the request to the membership server.
  bool updateRead=(Regex.IsMatch(path??"","^client/version-policy\\?channel=(stable|preview)$")||Regex.IsMatch(path??"","^client/releases/[a-f0-9]{32}$"))&&updateBase!=null;
  if(!updateRead)return new Uri(new Uri(membershipBase),"api/v1/"+path);
  if(method!="GET"||authenticated)throw new InvalidDataException("更新查询不得携带账号凭据或写入请求。");
  // The trailing "/" is required so that "api/v1/"+path is appended to the update base instead of
  // replacing its last segment. The base must also use https on port 443, with no user info, query
  // or fragment.
  Uri parsed;if(!Uri.TryCreate(updateBase,UriKind.Absolute,out parsed)||parsed.Scheme!=Uri.UriSchemeHttps||parsed.Port!=443||!string.IsNullOrEmpty(parsed.UserInfo)||!string.IsNullOrEmpty(parsed.Query)||!string.IsNullOrEmpty(parsed.Fragment)||!parsed.AbsolutePath.EndsWith("/"))throw new InvalidDataException("内嵌更新服务地址无效。");
  return new Uri(parsed,"api/v1/"+path);
 }
}
}
