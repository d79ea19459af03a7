/*
 * Finds the tool's binaries under the app pack, refuses directories or files that are reparse
 * points, and chooses the executable from CPU features. Each required file is opened, checked
 * against its SHA-256 digest and kept open with read-only sharing until Dispose.
 */
using System.Diagnostics;
using System.Runtime.Intrinsics.X86;
using System.Security.Cryptography;
using dorvefen.hydra_connect.Agent.Configuration;
using dorvefen.hydra_connect.Contracts;

namespace dorvefen.hydra_connect.Agent.Benchmarks;

internal interface IYCruncherInstallation:IDisposable {
 string ExecutablePath{get;}
 bool UsesAvx{get;}
 string? Version{get;}
 IReadOnlyList<YCruncherAvxCapability> Capabilities{get;}
 IReadOnlyList<string> SupportedTests{get;}
}
internal sealed class YCruncherInstallation:IYCruncherInstallation,IDisposable {
 public string ExecutablePath{get;}
 public bool UsesAvx{get;}
 /// <summary>
 /// The executable's product version, or null when it carries none.
 /// </summary>
 public string? Version=>FileVersionInfo.GetVersionInfo(ExecutablePath).ProductVersion is{Length:>0}version?version:null;
 /// <summary>
 /// With the AVX build every test but BKT may run with or without AVX; without it all run off.
 /// </summary>
 public IReadOnlyList<YCruncherAvxCapability> Capabilities=>YCruncherTests.AvxCapabilities(UsesAvx);
 public IReadOnlyList<string> SupportedTests=>YCruncherTests.All;
 private readonly List<FileStream> _lockedFiles=new();
 /// <summary>
 /// Every check throws InvalidDataException with a code as its message.
 /// </summary>
 internal YCruncherInstallation(string appPackPath,bool disableAvx=false){
  if(!AgentBuild.YCruncherControlEnabled) throw new InvalidDataException("feature_disabled");
  if(!HydraAppPackFolder.TryNormalizeExisting(appPackPath,out var appPack)) throw new InvalidDataException("app_pack_not_configured");
  var ycruncherFolder=Path.Combine(appPack,"Ycruncher");
  var root=Path.Combine(ycruncherFolder,"Binaries");
  foreach(var path in new[]{appPack,ycruncherFolder,root})if(!Directory.Exists(path)||(File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("installation_path_unsafe");
  var avx=!disableAvx&&SupportsKomari();
  UsesAvx=avx;
  // Without the AVX build, SSE3 is required.
  if(!avx&&!Sse3.IsSupported) throw new InvalidDataException("unsupported_cpu");
  var executable=avx?"24-ZN5-Komari.exe":"04-P4P.exe";
  ExecutablePath=Path.Combine(root,executable);
  var expected=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){
   [executable]=avx?"9214957B5714DED07872BEA4F2252A356AFC11A76A13FC2D98DFEEC46B40E14E":"131A84A705A971E7F3189C5DA3C0E8E481E9E040270D9D95AD38517A8F73D238",
   ["cilkrts20.dll"]="D9365C1A83C21801AAB3001AC47850B2677CE72E722A9109AB176AD1A60F3890",
   ["CilkWrapper.dll"]="8F5EB02C1CC9054B64C7355BAA38300CF2EDDF5EF7D42C4B7603975A860ED3B8",
   ["tbb12.dll"]="9E439505B9D487737DECDF6EBEC872F1B25298C7B452A9894F8D8FF0CA549C08",
   ["TbbWrapper.dll"]="ABF0ECED67AFF21D85D8F533597AFBEDB2CD2CBD5D804C1FA0D40EBCBE8BF2B5"};
  // If any file fails, streams already opened are closed before rethrowing.
  try{
   foreach(var(name,digest)in expected){
    var path=Path.Combine(root,name);
    _lockedFiles.Add(OpenVerifiedImage(path,digest));
   }
  }catch{Dispose();throw;}
 }
 internal static FileStream OpenVerifiedImage(string path,string expected){
  if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("installation_path_unsafe");
  // FileShare.Read lets others read the file but not write it while this stream is open.
  var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
  // Convert.ToHexString yields uppercase hex, so the ordinal comparison needs uppercase expected
  // digests.
  try{if(!string.Equals(Convert.ToHexString(SHA256.HashData(stream)),expected,StringComparison.Ordinal))throw new InvalidDataException("installation_hash_mismatch");return stream;}
  catch{stream.Dispose();throw;}
 }
 private static bool SupportsKomari(){
  // All listed instruction sets must be supported, and the required bits of CPUID leaf 7 must be
  // set.
  if(!Avx512F.IsSupported||!Avx2.IsSupported||!Fma.IsSupported||!Bmi1.IsSupported||!Bmi2.IsSupported||!Lzcnt.IsSupported)return false;
  var (_,ebx,ecx,_)=X86Base.CpuId(7,0);
  const int required=(1<<16)|(1<<17)|(1<<19)|(1<<21)|(1<<28)|(1<<30)|(1<<31);
  return(ebx&required)==required&&(ecx&0b101000010)==0b101000010;
 }
 /// <summary>
 /// Repeat calls do nothing because the list is cleared.
 /// </summary>
 public void Dispose(){foreach(var stream in _lockedFiles)stream.Dispose();_lockedFiles.Clear();}
}
