/*
 * Loads the 42 named WAV cues from the Audio folder and plays them either through the native PCM
 * backend or through Unity AudioSources. Initialize calls Shutdown first. On a Null graphics
 * device it loads nothing and creates no runtime object, so Play returns null. Each played sound
 * gets its own persistent holder object with a BehemothAudioVoice. Voices is capped at 64, and
 * when full only Core cues may take a slot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
namespace NormeRix.Behemoth.Runtime010 ;
internal static class BehemothAudio {
 private static readonly Dictionary<string,PcmAudioBackend.Clip> Pcm=new();
 private static readonly Dictionary<string,AudioClip> Clips=new();
 private static readonly List<BehemothAudioVoice> Voices=new();
 private static bool native; private static GameObject runtime;
 /// <summary>
 /// Shutdown runs first so a repeated Initialize leaves no earlier voices, clips or runtime object
 /// behind.
 /// </summary>
 internal static void Initialize(string root){ Shutdown(); if(SystemInfo.graphicsDeviceType==GraphicsDeviceType.Null)return; native=PcmAudioBackend.Start(); runtime=new GameObject("Behemoth Audio Runtime"); UnityEngine.Object.DontDestroyOnLoad(runtime); runtime.AddComponent<BehemothAudioRuntime>();
  foreach(var cue in new[]{"TankFire","Explosion1","Explosion2","Explosion3","Teleport","EngineIdle","ShellWhistle","EngineDrive","EngineChurn","TankYaw","AntiAirDry","AntiAirEcho","CoreAlarm","CoreDetonate","CoreExplosion","CoreMegaBomb","CoreMegaBombWall","HubHum","HubFire","HubDisconnect","ShieldHum","CorePylonCrash","DeployTurret","AllyTurretFire","DeployDropZone","AllyArtilleryFire","AllyCannon1","AllyCannon2","AllyCannon3","AllyCannon4","AllyShellFlight","AllyArtilleryFlight","AllyLightFlight","AllyLightFire","AllyEngine","AllyYaw","AllyImpact1","AllyImpact2","AllyImpact3","AllyBigImpact1","AllyBigImpact2","AllyBigImpact3"}){
   // A single missing cue file throws and aborts initialization.
   string file=Path.Combine(root,"Audio",cue+".wav"); if(!File.Exists(file))throw new FileNotFoundException("Missing Behemoth sound",file);
   var pcm=PcmAudioBackend.Clip.Read(file); Pcm[cue]=pcm;
   // Samples are stereo interleaved, so frame count is half the sample array at 48000 Hz; Unity
   // clips are built only without the native backend.
   if(!native){var clip=AudioClip.Create("Behemoth_"+cue,pcm.Samples.Length/2,2,48000,false);clip.SetData(pcm.Samples,0);Clips[cue]=clip;}}
  BehemothPlugin.Log.LogInfo("Behemoth audio: 42 cues; output="+(native?"Windows PCM":"Unity AudioSource")+". Behemoth hub, disconnect and nuke sounds loaded. Engine and yaw use deeper prepared PCM clips.");}
 /// <summary>
 /// Unknown cues, or a call before Initialize, return null.
 /// </summary>
 internal static BehemothAudioVoice Play(string cue,Vector3 point,bool loop=false,Transform follow=null,float volume=1,bool mapWide=false,float initialAudibility=1,float startSeconds=0){if(!Pcm.TryGetValue(cue,out var pcm)||!runtime)return null;
  // Destroyed voices are pruned first. At 64, a Core cue evicts the first voice that is not an
  // engine sound, not a Core cue and not HubHum; any other cue is dropped.
  Voices.RemoveAll(v=>!v); if(Voices.Count>=64){if(!cue.StartsWith("Core",StringComparison.Ordinal))return null;var older=Voices.Find(v=>v&&!v.Engine&&!v.Cue.StartsWith("Core",StringComparison.Ordinal)&&v.Cue!="HubHum");if(!older)return null;Voices.Remove(older);UnityEngine.Object.Destroy(older.gameObject);}
  // Start is clamped inside the clip: a 2-second clip asked to start at 5 starts at 1.999, and
  // Life is the time remaining from there.
  startSeconds=Mathf.Clamp(startSeconds,0,Mathf.Max(0,pcm.Length-.001f)); var holder=new GameObject("Behemoth Sound "+cue);UnityEngine.Object.DontDestroyOnLoad(holder);holder.transform.position=point;var voice=holder.AddComponent<BehemothAudioVoice>();voice.Follow=follow;voice.Following=follow;voice.Loop=loop;voice.Engine=cue.StartsWith("Engine",StringComparison.Ordinal)||cue=="TankYaw"||cue=="AllyEngine"||cue=="AllyYaw";voice.MapWide=mapWide;voice.Cue=cue;voice.SetInitialAudibility(initialAudibility);voice.Volume=volume;voice.Life=pcm.Length-startSeconds;
  // Native volume multiplies the requested volume, the initial audibility clamped to 0 to 1, and
  // the per-cue gain.
  if(native)voice.Native=PcmAudioBackend.Play(pcm,volume*Mathf.Clamp01(initialAudibility)*BehemothConfig.CueGain(cue),startSeconds,loop,voice.Engine);
  else if(Clips.TryGetValue(cue,out var clip)){BehemothUnityListener.Ensure();
   // Map-wide sounds are mostly 3D with a 5000 range, engine sounds reach 120 and others 600. The
   // source starts at volume 0 and is not raised here.
   var source=holder.AddComponent<AudioSource>();voice.Source=source;source.playOnAwake=false;source.clip=clip;source.loop=loop;source.spatialBlend=mapWide?.25f:1;source.dopplerLevel=0;source.minDistance=12;source.maxDistance=mapWide?5000:voice.Engine?120:600;source.rolloffMode=AudioRolloffMode.Linear;source.volume=0;source.time=startSeconds;source.Play();}
  Voices.Add(voice);return voice;}
 /// <summary>
 /// Voices are destroyed before clips and the backend are released, and the runtime object and
 /// listener go last.
 /// </summary>
 internal static void Shutdown(){foreach(var voice in Voices)if(voice)UnityEngine.Object.Destroy(voice.gameObject);Voices.Clear();foreach(var clip in Clips.Values)if(clip)UnityEngine.Object.Destroy(clip);Clips.Clear();Pcm.Clear();PcmAudioBackend.Shutdown();if(runtime)UnityEngine.Object.Destroy(runtime);runtime=null;BehemothUnityListener.Shutdown();}
}
