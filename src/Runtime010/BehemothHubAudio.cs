/*
 * Plays a looping hum on a character. Each frame a power level, computed from whether the body is
 * dead and how long it has been dead, sets the hum's audibility; the hum starts when power turns
 * positive and is released when power reaches zero. The component disables itself when there is no
 * graphics device.
 */
namespace NormeRix.Behemoth.Runtime010; using System; using System.Collections.Generic; using System.Linq; using System.Reflection; using System.Text; using System.Text.RegularExpressions; using BepInEx; using BepInEx.Configuration; using HG; using R2API; using R2API.Networking; using R2API.Networking.Interfaces; using R2API.Utils; using RoR2; using RoR2.Skills; using UnityEngine; using UnityEngine.Networking; using UnityEngine.Rendering;
 public sealed class BehemothHubAudio:MonoBehaviour{CharacterBody body;BehemothAudioVoice hum;float deathAge;void Start(){body=GetComponent<CharacterBody>();if(SystemInfo.graphicsDeviceType==UnityEngine.Rendering.GraphicsDeviceType.Null)enabled=false;}
  /// <summary>
  /// deathAge stays at zero while alive, and the volume follows the percent setting every frame.
  /// </summary>
  void Update(){if(!body||!body.healthComponent)return;bool alive=body.healthComponent.alive;deathAge=alive?0:deathAge+Time.deltaTime;float power=BehemothHubRules.Power(!alive,deathAge);if(power>0&&!hum)hum=BehemothAudio.Play("HubHum",transform.position,true,transform,BehemothSupportSettings.HubVolume.Value*.01f,false,1,0);if(hum){hum.Volume=BehemothSupportSettings.HubVolume.Value*.01f;hum.SetAudibility(power);if(power<=0){hum.Release();hum=null;}}}
  /// <summary>
  /// Disabling releases the hum, so a later Update starts a fresh one when power is positive.
  /// </summary>
  void OnDisable(){if(hum)hum.Release();hum=null;}void OnDestroy(){if(hum)hum.Release();}}
