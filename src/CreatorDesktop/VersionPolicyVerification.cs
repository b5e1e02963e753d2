/*
 * Checks a signed client version policy before it is used, and decides whether the running version
 * must update. Verify deserializes the signed payload, then rejects wrong targets, bad lifetimes
 * and replays. Replays are judged against the revision, issue time and RuleHash that the caller
 * kept from earlier accepted policies.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace CreatorDesktop {
 internal static class VersionPolicyVerification {
  public const long MaximumCacheSeconds=300;
  public static Version ParseVersion(string value){Version parsed;if(!Regex.IsMatch(value??"",@"\A[0-9]+[.][0-9]+[.][0-9]+\z")||!Version.TryParse(value,out parsed))throw new InvalidDataException("版本号格式无效，必须是三段数字");return parsed;}
  public static ClientVersionPolicy Verify(string wire,MembershipTrust pins,long highestRevision,string previousRules,long latestIssued,string channel,long now,bool requireFresh){
   ClientVersionPolicy p;
   try{p=new JavaScriptSerializer().Deserialize<ClientVersionPolicy>(MembershipClient.VerifySigned(wire,pins.ReleaseKeyId,pins.ReleasePublicXml));}
   catch(Exception error){if(error is OutOfMemoryException)throw;throw new InvalidDataException("版本策略签名或格式核对失败",error);}
   // The lifetime may be at most 300 seconds, so a policy issued at 1000 may expire from 1001 to
   // 1300; the issue time may run ahead of now by up to 30 seconds.
   if(p==null||p.product!="batchstudio"||p.policy_id!="batchstudio-version-policy"||p.revision<0||p.os!="windows"||p.arch!="x64"||p.channel!=channel||(channel!="stable"&&channel!="preview")||p.issued_at<=0||p.issued_at>now+30||p.expires_at<=p.issued_at||p.expires_at-p.issued_at>MaximumCacheSeconds||(requireFresh&&p.expires_at<=now)||p.message==null||p.message.Length>2000||!(p.release_id==null||Regex.IsMatch(p.release_id,"^[a-f0-9]{32}$")))throw new InvalidDataException("版本策略范围、期限或目标无效");
   if(ParseVersion(p.minimum_version)>ParseVersion(p.latest_version))throw new InvalidDataException("最低版本不能高于最新版本");
   if(p.revision<highestRevision||p.issued_at<latestIssued)throw new InvalidDataException("拒绝重放旧版本策略");
   // An empty previousRules skips this check; otherwise a policy at the same revision must keep
   // identical rules.
   if(p.revision==highestRevision&&!string.IsNullOrEmpty(previousRules)&&RuleHash(p)!=previousRules)throw new InvalidDataException("同一策略修订不能改变规则");
   return p;
  }
  public static string RuleHash(ClientVersionPolicy p){
   // Timestamps are left out, so a reissued policy with new times keeps the same hash.
   string bytesText=new JavaScriptSerializer().Serialize(new{p.policy_id,p.revision,p.channel,p.os,p.arch,p.minimum_version,p.latest_version,p.mandatory,p.release_id,p.message});
   using(SHA256 hash=SHA256.Create())return Convert.ToBase64String(hash.ComputeHash(Encoding.UTF8.GetBytes(bytesText)));
  }
  /// <summary>
  /// Equal versions need no update; only versions strictly below the minimum do.
  /// </summary>
  public static bool RequiresUpdate(ClientVersionPolicy policy,string current){return ParseVersion(current)<ParseVersion(policy.minimum_version);}
 }
}
