/*
 * Applies a verified application update in place. Main checks the arguments, the installation
 * layout and a signed release, then gives an update transaction callbacks that wait for the
 * running application, launch the installer, verify the result and restart it. The transaction
 * journals every stage to a per-attempt JSON file beside the package and mirrors it to a shared
 * active-state file in the workspace, so a later run refuses to start while an earlier attempt
 * sits at an unresolved stage. An exclusive update lock covers the whole run, and a studio lock is
 * held around the version check, the backup, verification and any restore. Failures end in a
 * recorded stage, a summary text file and an error dialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace CreatorDesktop{
/// <summary>
/// Serialized as the journal. The stage field names the last recorded step, and the installer and
/// verification flags decide which failure branch Execute takes.
/// </summary>
sealed class UpdateAttempt{public string id,stage,installation,version,backup,error,recovery;public string journal;public DateTime updated_utc;public int installer_pid;public bool installer_started,installer_finished,installation_verified,restart_requested;}
sealed class UpdateTransaction{
 readonly string workspace,cache;readonly UpdateAttempt attempt;bool ownsActive;
 /// <summary>
 /// The journal lives in the package directory, not the workspace, and is named by a fresh
 /// 32-hex-digit id, so each attempt gets its own file. Nothing is written to disk until Execute's
 /// first Record.
 /// </summary>
 internal UpdateTransaction(string stateDirectory,string packageDirectory,string installation,string version){workspace=stateDirectory;cache=packageDirectory;attempt=new UpdateAttempt{id=Guid.NewGuid().ToString("N"),installation=installation,version=version,stage="created"};attempt.journal=Path.Combine(cache,"update-attempt-"+attempt.id+".json");}
 internal UpdateAttempt State{get{return attempt;}}
 /// <summary>
 /// Writes to a uniquely named sibling first, so the target holds either the old content or the
 /// complete new content. File.Replace swaps an existing target, and File.Move covers the first
 /// write.
 /// </summary>
 static void AtomicWrite(string path,string value){string temp=path+".tmp-"+Guid.NewGuid().ToString("N");File.WriteAllText(temp,value);if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);}
 /// <summary>
 /// A missing active file means there was no earlier attempt. An unreadable file, or a stage
 /// outside the settled list such as installer_running or recovery_started, blocks this update and
 /// cites the old journal as evidence, so no second installer runs over an unknown state.
 /// </summary>
 void PreviousAttemptMustBeSettled(){string active=Path.Combine(workspace,"update-active.json");if(!File.Exists(active))return;UpdateAttempt previous=new JavaScriptSerializer().Deserialize<UpdateAttempt>(File.ReadAllText(active));if(previous==null||string.IsNullOrEmpty(previous.stage))throw new InvalidDataException("Previous update state is unreadable; inspect it before another install");string[] settled={"waiting_for_application_exit","backup_verified","failed_before_install","previous_files_restored","installed_files_verified","installed_restart_requested","installed_restart_not_confirmed"};if(Array.IndexOf(settled,previous.stage)<0)throw new InvalidOperationException("Previous update has an unresolved install/recovery boundary. Inspect process and installed files; no second installer will be started. Evidence: "+previous.journal);}
 /// <summary>
 /// The journal is always written. The shared active file is overwritten only once ownsActive is
 /// set, so an attempt rejected by the settled check leaves the earlier attempt's evidence intact.
 /// </summary>
 void Record(string stage){attempt.stage=stage;attempt.updated_utc=DateTime.UtcNow;Directory.CreateDirectory(cache);string json=new JavaScriptSerializer().Serialize(attempt);AtomicWrite(attempt.journal,json);if(ownsActive)AtomicWrite(Path.Combine(workspace,"update-active.json"),json);}
 /// <summary>
 /// A save failure here must not replace the original error. The stage is still set in memory, so
 /// the result file and the returned state report it.
 /// </summary>
 void TryRecord(string stage){try{Record(stage);}catch(Exception ex){attempt.stage=stage;attempt.error=(attempt.error??"")+"; diagnostic save failed: "+ex.Message;}}
 /// <summary>
 /// FileShare.None makes this an exclusive lock file; a second opener fails with an IOException
 /// rather than waiting.
 /// </summary>
 FileStream StudioLease(){return new FileStream(Path.Combine(workspace,"studio.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}
 /// <summary>
 /// Order matters: waitParent runs before the studio lock is taken, install runs outside it, and
 /// startApplication runs only after verification passed. The install callback must call
 /// InstallerStarted and set installer_finished, otherwise the result counts as pending.
 /// </summary>
 internal UpdateAttempt Execute(string currentVersion,Action waitParent,Action<UpdateAttempt> install,Action verifyInstallation,Action startApplication,Action restoreRegistration=null){
  // The version re-check under the lease catches an installation changed while waiting. For
  // example, if version.txt now reads "2.1" but currentVersion is "2.0", the run fails before any
  // backup as failed_before_install. installer_launch_boundary is not in the settled list, so a
  // crash between it and InstallerStarted blocks later runs.
  Directory.CreateDirectory(workspace);FileStream updateLock=null;try{try{updateLock=new FileStream(Path.Combine(workspace,"update.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);PreviousAttemptMustBeSettled();ownsActive=true;Record("waiting_for_application_exit");waitParent();using(var lease=StudioLease()){if(File.ReadAllText(Path.Combine(attempt.installation,"version.txt")).Trim()!=currentVersion)throw new InvalidDataException("Installation changed while waiting; query updates again");attempt.backup=UpdateFiles.Capture(attempt.installation,cache);Record("backup_verified");}Record("installer_launch_boundary");install(attempt);if(!attempt.installer_started||!attempt.installer_finished)throw new InvalidOperationException("Installer result is pending; no recovery or second install attempted");Record("installer_finished");using(var lease=StudioLease()){verifyInstallation();attempt.installation_verified=true;Record("installed_files_verified");}startApplication();attempt.restart_requested=true;TryRecord("installed_restart_requested");}
  catch(Exception ex){attempt.error=ex.Message;if(attempt.installation_verified){TryRecord("installed_restart_not_confirmed");}else if(attempt.installer_started&&!attempt.installer_finished){attempt.recovery="Installer may still be running. No restore, termination or automatic retry performed.";TryRecord("installer_result_unknown");}else if(attempt.installer_started&&attempt.backup!=null){try{using(var lease=StudioLease()){UpdateFiles.RequireRecoveryBoundary(attempt.installation,attempt.version,attempt.id);Record("recovery_started");UpdateFiles.Restore(attempt.installation,attempt.backup);if(restoreRegistration!=null)restoreRegistration();}attempt.recovery="Previous application files restored and hashes verified; user data untouched. Old version is not automatically started or declared supported.";TryRecord("previous_files_restored");}catch(Exception recovery){attempt.recovery="Recovery incomplete: "+recovery.Message+"; backup preserved at "+attempt.backup;TryRecord("recovery_incomplete");}}else TryRecord("failed_before_install");}
  }finally{if(updateLock!=null)updateLock.Dispose();try{File.WriteAllText(Path.Combine(workspace,"update-result.txt"),DateTime.UtcNow.ToString("o")+" "+attempt.stage+Environment.NewLine+"Version: "+attempt.version+Environment.NewLine+(attempt.error??"")+Environment.NewLine+(attempt.recovery??"")+Environment.NewLine+"Evidence: "+attempt.journal);}catch{}}
  // The catch picks the recorded outcome. A verified installation only lost its restart. An
  // installer that started but did not finish is left alone as installer_result_unknown. A
  // finished installer with a backup, for instance after a nonzero exit code or a failed
  // verification, gets a restore under the lease after RequireRecoveryBoundary. Anything earlier
  // is failed_before_install. The finally block then releases the update lock and writes
  // update-result.txt on a best-effort basis.
  return attempt;
 }
 /// <summary>
 /// Called right after the installer process starts, so its pid and installer_running reach disk
 /// before the wait begins. A crash after this point leaves an unsettled stage.
 /// </summary>
 internal void InstallerStarted(int pid){attempt.installer_started=true;attempt.installer_pid=pid;Record("installer_running");}
}
static class UpdateProgram{
 /// <summary>
 /// Checks the package file against the release metadata, then the artifact against the pinned
 /// trust. It runs once before the transaction and again at the install boundary.
 /// </summary>
 internal static void VerifyInstallPackage(string package,MembershipTrust pins,ReleaseMetadata release){ReleaseVerification.VerifyFile(package,release);ReleaseVerification.VerifyArtifact(package,pins,release);}
 /// <summary>
 /// Re-verifies the signed manifest text, then holds the release security state while it verifies
 /// the package a second time and runs install, narrowing the gap between check and launch.
 /// </summary>
 internal static void AtInstallBoundary(string workspace,string package,MembershipTrust pins,string wire,string currentVersion,ReleaseMetadata release,Action install){VerifyBoundary(wire,pins,currentVersion,release);using(ReleaseSecurityState.Hold(workspace,pins,wire,currentVersion)){VerifyInstallPackage(package,pins,release);install();}}
 /// <summary>
 /// Any field that differs between the release verified at startup and the re-verified one aborts
 /// the update. Only sha256 is compared case-insensitively, so "AB12" matches "ab12".
 /// </summary>
 internal static void VerifyBoundary(string wire,MembershipTrust pins,string currentVersion,ReleaseMetadata release){ReleaseMetadata r=ReleaseVerification.Verify(wire,pins,currentVersion);if(r.product!=release.product||r.id!=release.id||r.version!=release.version||r.channel!=release.channel||r.policy_revision!=release.policy_revision||r.min_version!=release.min_version||r.url!=release.url||r.size!=release.size||r.signature_policy!=release.signature_policy||r.release_authorization!=release.release_authorization||r.release_key_authorization!=release.release_key_authorization||!string.Equals(r.sha256,release.sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Signed release changed while waiting; check and download the update again");}
 static void WaitParent(int pid,string installation){
  // A pid that no longer exists means the application already exited. The path check rejects a pid
  // owned by another program. Its InvalidOperationException passes through the same handler, so it
  // is ignored if that process has exited meanwhile and rethrown otherwise. The wait lasts at most
  // 600000 ms (ten minutes) and never kills the process.
  Process parent=null;try{parent=Process.GetProcessById(pid);}catch(ArgumentException){return;}using(parent){string parentPath=null;try{parentPath=Path.GetFullPath(parent.MainModule.FileName);if(!string.Equals(parentPath,Path.Combine(installation,"BatchStudio.exe"),StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Parent is not this installation");}catch(System.ComponentModel.Win32Exception){if(parent.HasExited)return;throw;}catch(InvalidOperationException){if(parent.HasExited)return;throw;}if(!parent.WaitForExit(600000))throw new InvalidOperationException("Application did not reach safe exit; update not installed. No process was terminated.");}
 }
 static void CheckRuntime(string installation){
  // Requires the installed executable to exit with code 0 within 30 seconds. A hung check is left
  // running and fails verification.
  using(var runtime=Process.Start(new ProcessStartInfo(Path.Combine(installation,"BatchStudio.exe"),"--check-runtime"){UseShellExecute=false,CreateNoWindow=true})){if(!runtime.WaitForExit(30000))throw new InvalidOperationException("Installed runtime check did not finish; it was not terminated");if(runtime.ExitCode!=0)throw new InvalidOperationException("Installed runtime check failed: "+runtime.ExitCode);}
 }
 static void RestoreRegistration(string installation){
  // Sets DisplayVersion in the per-user uninstall entry to the restored version.txt. This happens
  // only when UninstallString, stripped of spaces and quotes, points at this installation's
  // Uninstall.exe. A missing key is not an error.
  using(var key=Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\BatchStudio",true)){if(key==null)return;string owner=Convert.ToString(key.GetValue("UninstallString")).Trim().Trim('"');if(!string.Equals(owner,Path.Combine(installation,"Uninstall.exe"),StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Application files restored, but another installation owns the uninstall registration; it was not modified");key.SetValue("DisplayVersion",File.ReadAllText(Path.Combine(installation,"version.txt")).Trim());}
 }
 [STAThread]
 public static int Main(string[] args){
  // Two helper modes return exit codes and show no UI: 0 on success, 78 when the preflight target
  // check throws, 79 when writing the receipt throws.
  if(args.Length==3&&args[0]=="--installer-preflight"){try{UpdateFiles.CheckInstallTarget(Path.GetFullPath(args[1]),args[2]);return 0;}catch{return 78;}}
  if(args.Length==5&&args[0]=="--installer-receipt"){try{UpdateFiles.WriteInstallerReceipt(Path.GetFullPath(args[1]),args[2],args[3],args[4]);return 0;}catch{return 79;}}
  try{
   // The expected argument order is package path, signed manifest path, parent pid, installation
   // directory.
   if(args.Length!=4)throw new ArgumentException("Updater requires package, signed manifest, parent process, installation directory");
    var pins=MembershipClient.ReadEmbeddedTrust();if(pins==null)throw new InvalidOperationException("Update trust not configured");
    string installation=Path.GetFullPath(args[3]).TrimEnd(Path.DirectorySeparatorChar);string package=Path.GetFullPath(args[0]);
    // After trimming, a root such as C:\ becomes C:, which equals the trimmed path root, so it is
    // refused.
    if(string.Equals(installation,Path.GetPathRoot(Path.GetFullPath(args[3])).TrimEnd(Path.DirectorySeparatorChar),StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("The drive root is not an application installation directory");
    string layout=Path.Combine(installation,"installed-layout.marker");
    // Only directories carrying the installed-v1 marker are updated.
    if(!File.Exists(layout)||File.ReadAllText(layout).Trim()!="installed-v1")throw new InvalidDataException("Updates require an installed application layout");
    // The manifest is verified against the version currently installed. The pid must be positive
    // and must not be this updater's own.
    string currentVersion=File.ReadAllText(Path.Combine(installation,"version.txt")).Trim();var release=ReleaseVerification.Verify(File.ReadAllText(args[1]),pins,currentVersion);int pid;if(!int.TryParse(args[2],out pid)||pid<=0||pid==Process.GetCurrentProcess().Id)throw new ArgumentException("Invalid parent process");
    string workspace=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BatchStudio","Workspace");
    ReleaseSecurityState.Accept(workspace,pins,File.ReadAllText(args[1]),currentVersion);
    // The package stays open with FileShare.Read for the whole transaction, so other openers can
    // read it but cannot write or delete it between verification and launch. installer_finished is
    // set before the exit code check, so a nonzero exit counts as a finished installer and leads
    // to a restore, while a timeout leaves it unfinished.
    using(var stream=new FileStream(package,FileMode.Open,FileAccess.Read,FileShare.Read)){VerifyInstallPackage(package,pins,release);var transaction=new UpdateTransaction(workspace,Path.GetDirectoryName(package),installation,release.version);var state=transaction.Execute(currentVersion,()=>WaitParent(pid,installation),deferredAttempt=>AtInstallBoundary(workspace,package,pins,File.ReadAllText(args[1]),currentVersion,release,()=>{var psi=new ProcessStartInfo(package,"/S /UPDATEATTEMPT="+deferredAttempt.id+" /D="+installation){UseShellExecute=false};using(var installer=Process.Start(psi)){transaction.InstallerStarted(installer.Id);if(!installer.WaitForExit(600000))throw new InvalidOperationException("Installer is still running; no process was terminated and no files restored");deferredAttempt.installer_finished=true;if(installer.ExitCode!=0)throw new InvalidOperationException("Installer failed: "+installer.ExitCode);}}),()=>{UpdateFiles.VerifyInstallation(installation,release.version);CheckRuntime(installation);},()=>Process.Start(new ProcessStartInfo(Path.Combine(installation,"BatchStudio.exe")){UseShellExecute=false}),()=>RestoreRegistration(installation));
    // A returned error means the transaction recorded a failure. The dialog shows the error, the
    // recovery text and the journal path, and the process exits with 1.
    if(state.error!=null){MessageBox.Show(state.error+Environment.NewLine+(state.recovery??"")+Environment.NewLine+"Evidence: "+state.journal,"Batch Studio 更新未完成",MessageBoxButtons.OK,MessageBoxIcon.Error);return 1;}
    }
   return 0;
  }catch(Exception ex){
   // Failures outside the transaction's own handling land here. A rejection record is saved on a
   // best-effort basis, named with a millisecond timestamp plus a GUID so repeated rejections
   // never collide.
   try{string workspace=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BatchStudio","Workspace");Directory.CreateDirectory(workspace);string rejected=Path.Combine(workspace,"update-rejected-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff")+"-"+Guid.NewGuid().ToString("N")+".json");File.WriteAllText(rejected,new JavaScriptSerializer().Serialize(new{stage="rejected_before_install",updated_utc=DateTime.UtcNow,error=ex.Message}));}catch{}
   MessageBox.Show(ex.Message,"Batch Studio 更新未开始",MessageBoxButtons.OK,MessageBoxIcon.Error);return 1;
  }
 }
}
/// <summary>
/// Data shape for an installer receipt: attempt id, target version, result, record time and a
/// string-keyed file map.
/// </summary>
sealed class InstallerFileReceipt{public string attempt_id,target_version,result;public DateTime recorded_utc;public Dictionary<string,string>files;}
}
