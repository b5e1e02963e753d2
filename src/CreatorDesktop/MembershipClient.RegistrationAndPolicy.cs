/*
 * Validates the membership service's bootstrap data, runs email-code registration in two steps,
 * and refreshes a signed client version policy at startup. Registration re-reads capabilities,
 * posts the account, then keeps a request token tied to the normalized email until the
 * verification send uses it. Startup turns capability errors into unknown capabilities. It then
 * refreshes the policy with a throttle and with errors swallowed, and refreshes the session only
 * when one is saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Serialization;
namespace CreatorDesktop {
internal sealed partial class MembershipClient:IDisposable{
 /// <summary>
 /// Both values are reset before the request, so any exception thrown below leaves capabilities
 /// unknown and the online policy unknown.
 /// </summary>
 private async Task ReadCapabilitiesCoreAsync(){
  Capabilities=new MembershipCapabilities();
  onlinePolicyKnown=false;
  var d=json.Deserialize<Dictionary<string,object>>(await CallAsync("client/bootstrap","GET",null,false));
  Dictionary<string,object> policy=d.TryGetValue("online_lease_policy",out var policyRaw)?policyRaw as Dictionary<string,object>:null;long legacyUntil;
  // The policy counts only if lease_seconds converts to the string "30" and legacy_until parses
  // into the accepted range. Otherwise onlineLegacyUntil keeps whatever value it held before.
  if(policy!=null&&policy.TryGetValue("lease_seconds",out var leaseSeconds)&&Convert.ToString(leaseSeconds)=="30"&&policy.TryGetValue("legacy_until",out var untilRaw)&&long.TryParse(Convert.ToString(untilRaw),out legacyUntil)&&legacyUntil>=0&&legacyUntil<=253402300799L){onlinePolicyKnown=true;onlineLegacyUntil=legacyUntil;}
  Dictionary<string,object> requirements=d.TryGetValue("registration",out var rawRegistration)?rawRegistration as Dictionary<string,object>:null;
  if(requirements==null) throw new InvalidDataException("会员服务尚未提供注册能力说明");
  if(!requirements.TryGetValue("mode",out var rawMode)||!requirements.TryGetValue("email_verification_required",out var rawVerification)||!(rawVerification is bool)||!requirements.TryGetValue("password_min_length",out var rawPassword))
   throw new InvalidDataException("注册能力说明不完整");
  string mode=Convert.ToString(rawMode);int minPassword=Convert.ToInt32(rawPassword);
  // For example, mode "email_verification" with verification true and a minimum of 8 is accepted,
  // while a minimum of 0 or 200 throws.
  if(mode!="email_verification"||!(bool)rawVerification||minPassword<1||minPassword>128)
   throw new InvalidDataException("注册必须验证邮箱；会员服务注册能力配置不一致");
  // These two fields are optional: when one is missing or has the wrong type it stays null instead
  // of failing the read.
  bool? emailDeliveryConfigured=null;if(requirements.TryGetValue("email_delivery_configured",out var rawDelivery)&&rawDelivery is bool){emailDeliveryConfigured=(bool)rawDelivery;}
  string emailDeliveryMode=requirements.TryGetValue("email_delivery_mode",out var rawDeliveryMode)&&rawDeliveryMode is string?(string)rawDeliveryMode:null;
  Capabilities=new MembershipCapabilities{Known=true,RegistrationMode=mode,EmailVerificationRequired=true,PasswordMinLength=minPassword,EmailDeliveryConfigured=emailDeliveryConfigured,EmailDeliveryMode=emailDeliveryMode};
 }
 public Task RegisterWithEmailCodeAsync(string email,string password){
  return Serial(async()=>{
   await ReadCapabilitiesCoreAsync();
   // The minimum comes from the capabilities just read and the maximum is fixed at 128, so with a
   // minimum of 8 a 7-character password throws before any request is sent.
   if(password==null||password.Length<Capabilities.PasswordMinLength||password.Length>128) throw new InvalidOperationException("密码需为"+Capabilities.PasswordMinLength+"至128个字符");
   // Clearing these first means a failed registration call leaves no stale token behind.
   registrationRequestEmail=null;registrationRequestToken=null;
   string raw=await CallAsync("auth/register","POST",new{email=email,password=password},false);Dictionary<string,object> r=ResponseObject(raw);
   // The email is normalized the same way SendEmailVerificationAsync normalizes it, so the later
   // comparison matches. A blank or non-string token is not stored.
   if(r.TryGetValue("registration_request_token",out var t)&&t is string s&&!string.IsNullOrWhiteSpace(s)){registrationRequestEmail=(email??"").Trim().ToLowerInvariant();registrationRequestToken=s;}
  });
 }
 public async Task<string> SendEmailVerificationAsync(string email){
  string result=null;
  await Serial(async()=>{
   string normalized=(email??"").Trim().ToLowerInvariant();
   // When no registration is pending, the email is null, so the send still goes ahead with a null
   // token. Only a different email throws.
   if(registrationRequestEmail!=null&&registrationRequestEmail!=normalized) throw new InvalidOperationException("邮箱已变化，请重新发起注册。");
   result=await CallAsync("auth/email-verifications","POST",new{email=normalized,registration_request_token=registrationRequestToken},false);
   // These are cleared only after the call succeeds, so if CallAsync throws, the token survives
   // for a retry.
   registrationRequestEmail=null;registrationRequestToken=null;
  });
  return result;
 }
 public async Task RefreshOnStartupAsync(){
  try{
  await ReadCapabilitiesCoreAsync();
  }catch(MembershipApiFailure){Capabilities=new MembershipCapabilities();}
  catch(InvalidDataException){Capabilities=new MembershipCapabilities();}
  await TryRefreshPolicyCoreAsync();
  if(HasSavedSession) await RefreshCoreAsync();
 }
 /// <summary>
 /// The refresh is skipped when the last read was under 30 units of Now ago and the policy is still
 /// valid. API, data and IO errors are swallowed so startup can continue.
 /// </summary>
 private async Task TryRefreshPolicyCoreAsync(){if(Now-lastPolicyRead<30 && VersionPolicyValid)return;try{await RefreshPolicyCoreAsync();}catch(MembershipApiFailure){}catch(InvalidDataException){}catch(IOException){}}
 private async Task RefreshPolicyCoreAsync(){
  try{
  string signed=await CallAsync("client/version-policy?channel="+VersionChannel,"GET",null,false);
  // Verification is checked against the stored revision, rule hash, issue time and channel, and
  // the current time.
  ClientVersionPolicy next=VersionPolicyVerification.Verify(signed,trust,state.VersionRevision,state.VersionRuleHash,state.VersionIssuedAt,VersionChannel,Now,true);
  versionPolicy=next;state.SignedVersionPolicy=signed;state.VersionRevision=next.revision;state.VersionRuleHash=VersionPolicyVerification.RuleHash(next);state.VersionIssuedAt=next.issued_at;
  if(DateTime.UtcNow>state.VersionLastUtc)state.VersionLastUtc=DateTime.UtcNow;
  // The server update flag is cleared only when the revision is newer than the rejected one or the
  // client version has changed, and the new policy does not require an update.
  if(state.ServerUpdateRequired && (next.revision>state.RejectedVersionRevision||CurrentVersion!=state.RejectedClientVersion) && !VersionPolicyVerification.RequiresUpdate(next,CurrentVersion))state.ServerUpdateRequired=false;
  versionValidationFailed=true; // Persisted below in one local-state save.
  state.VersionPolicyRejected=false;
  Save();
  // These are reset only after Save returns, so a save failure leaves the failure flag set for the
  // IOException handler.
  versionValidationFailed=false;versionError=null;
  lastPolicyRead=Now;
  }
  catch(MembershipApiFailure ex){if(ex.Code=="RESPONSE_INVALID")RejectVersionPolicy(ex.Message);else versionError=ex.Message;throw;}
  catch(InvalidDataException){RejectVersionPolicy("版本策略签名、修订或期限核对失败；未解除限制");throw;}
  catch(IOException){versionValidationFailed=true;state.VersionPolicyRejected=true;versionError="版本策略保存失败；未解除限制，请重试";throw;}
 }
}
}
