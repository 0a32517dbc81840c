/*
 * Records the active vessel's flight in the flight scene to a line-based text file. Update starts
 * a recording once the craft leaves the ground, ends it when the craft switches, dies or sits
 * grounded for over 30 seconds, and writes samples, part-change snapshots and periodic flushes.
 * The writer w is the shared state: every writer method returns early while it is null, and Cerrar
 * resets it. Stage activations reach the file through a game event registered in Start and removed
 * in OnDestroy.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace KoogleRecorder {
 [KSPAddon(KSPAddon.Startup.Flight, false)]
 public sealed class Grabador : MonoBehaviour {
  public const string Version = "1.0.0";
  static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

  Vessel vessel;
  StreamWriter w;
  /// <summary>
  /// Name of the body last written as a "B" line; sample coordinates refer to that body.
  /// </summary>
  string cuerpo;
  /// <summary>
  /// Part count at the last snapshot, compared each frame to detect staging or breakage.
  /// </summary>
  int partes;
  /// <summary>
  /// enTierraDesde holds -1 while the ground timer is not running.
  /// </summary>
  float ultimaMuestra, ultimoVolcado, ultimaFoto, enTierraDesde = -1f;

  void Start() {
   GameEvents.onStageActivate.Add(AlActivarEtapa);
  }

  void OnDestroy() {
   GameEvents.onStageActivate.Remove(AlActivarEtapa);
   Cerrar();
  }

  void Update() {
   Vessel v = FlightGlobals.ActiveVessel;
   // Switching craft ends the current file; a new one opens once the new craft is off the ground.
   if (v != vessel) {
    Cerrar();
    vessel = v;
    enTierraDesde = -1f;
   }
   if (vessel == null || vessel.state == Vessel.State.DEAD) {
    Cerrar(); return;
   }

   var sit = vessel.situation;
   bool ensuelo = (sit == Vessel.Situations.LANDED
    || sit == Vessel.Situations.SPLASHED
    || sit == Vessel.Situations.PRELAUNCH);

   float ahora = Time.realtimeSinceStartup;
   if (w == null) {
    // Grounded craft are not recorded, so recording begins only at liftoff or when an airborne
    // craft becomes active.
    if (ensuelo) return;
    Empezar();
    if (w == null) return;
   } else if (ensuelo) {
    // Si seguimos clavados en el suelo treinta segundos, a casa.
    if (enTierraDesde < 0f) enTierraDesde = ahora;
    else if (ahora - enTierraDesde > 30f) { Muestra(); Cerrar(); return; }
   } else {
    enTierraDesde = -1f;
   }

   // Under time warp or while packed, samples drop to every 0.5 s instead of 0.1 s.
   float intervalo = (TimeWarp.CurrentRate > 1.01f || vessel.packed) ? 0.5f : 0.1f;
   if (ahora - ultimaMuestra >= intervalo) Muestra();
   // A changed part count triggers a snapshot, at most once per second.
   if (vessel.parts.Count != partes && ahora - ultimaFoto > 1f) Foto();
   if (ahora - ultimoVolcado > 2f) { w.Flush(); ultimoVolcado = ahora; }
  }

  void Empezar() {
   try {
    string dir = Path.Combine(Path.Combine(Path.Combine(KSPUtil.ApplicationRootPath,
     "GameData"), "KoogleRecorder"), Path.Combine("PluginData",
     Path.Combine("Grabaciones", Seguro(HighLogic.SaveFolder ?? "partida"))));
    Directory.CreateDirectory(dir);
    // Gives a name like "20240101-120000 Ship.kgr" after unsafe characters are replaced.
    string nombre = DateTime.Now.ToString("yyyyMMdd-HHmmss", Inv)
     + " " + Seguro(vessel.vesselName) + ".kgr";
    string ruta = Path.Combine(dir, nombre);
    // Overwrites any file of the same name and writes UTF-8 without a byte-order mark.
    w = new StreamWriter(ruta, false, new UTF8Encoding(false));
    double t0 = Planetarium.GetUniversalTime();
    w.WriteLine("KOOGLERECORDER 1");
    w.WriteLine("recorder = " + Version);
    w.WriteLine("ksp = " + VersioningBase.GetVersionString());
    w.WriteLine("save = " + HighLogic.SaveFolder);
    w.WriteLine("vessel = " + vessel.vesselName);
    w.WriteLine("pid = " + vessel.id.ToString("N"));
    w.WriteLine("type = " + vessel.vesselType.ToString());
    w.WriteLine("start = " + N(t0));
    // Clearing the body forces the first sample of this file to write its "B" line.
    cuerpo = null;
    Foto();
    Muestra();
    w.Flush();
    ultimoVolcado = Time.realtimeSinceStartup;
    Debug.Log("[KoogleRecorder] recording " + ruta);
   } catch (Exception e) {
    Debug.LogError("[KoogleRecorder] can't record: " + e.Message);
    // A failed start closes what it opened and leaves w null, so Update tries again next frame
    // while the craft is still airborne.
    try { w?.Close(); } catch { }
    w = null;
   }
  }

  void Muestra() {
   if (w == null || vessel == null) return;
   ultimaMuestra = Time.realtimeSinceStartup;
   CelestialBody cb = vessel.mainBody;
   if (cb.bodyName != cuerpo) {
    cuerpo = cb.bodyName;
    w.WriteLine("B " + cuerpo);
   }
   // The inverse body rotation expresses both velocities in the body's rotating frame.
   Quaternion enCuerpo = Quaternion.Inverse(cb.bodyTransform.rotation);
   Quaternion r = vessel.srfRelRotation;
   Vector3 orb = enCuerpo * (Vector3)vessel.obt_velocity;
   Vector3 srf = enCuerpo * (Vector3)vessel.srf_velocity;
   var sb = new StringBuilder(220);
   sb.Append("S ").Append(N(Planetarium.GetUniversalTime()))
    .Append(';').Append(N(vessel.latitude))
    .Append(';').Append(N(vessel.longitude))
    .Append(';').Append(N(vessel.altitude))
    .Append(';').Append(F(r.x)).Append(';').Append(F(r.y)).Append(';').Append(F(r.z))
    .Append(';').Append(F(r.w))
    .Append(';').Append(F(orb.x)).Append(';').Append(F(orb.y)).Append(';').Append(F(orb.z))
    .Append(';').Append(F(srf.x)).Append(';').Append(F(srf.y)).Append(';').Append(F(srf.z))
    .Append(';').Append(F((float)vessel.verticalSpeed))
    .Append(';').Append(F(vessel.ctrlState != null ? vessel.ctrlState.mainThrottle : 0f))
    .Append(';').Append(vessel.currentStage.ToString(Inv))
    .Append(';').Append(F((float)vessel.GetTotalMass()))
    .Append(';').Append(F((float)vessel.geeForce))
    .Append(';').Append(vessel.situation);
   w.WriteLine(sb.ToString());
  }

  void Foto() {
   if (w == null || vessel == null) return;
   ultimaFoto = Time.realtimeSinceStartup;
   partes = vessel.parts.Count;
   try {
    ProtoVessel pv = vessel.BackupVessel();
    var nodo = new ConfigNode("VESSEL");
    pv.Save(nodo);
    w.WriteLine("SNAP " + N(Planetarium.GetUniversalTime()));
    w.WriteLine(nodo.ToString());
    w.WriteLine("ENDSNAP");
   } catch (Exception e) {
    Debug.LogWarning("[KoogleRecorder] snapshot failed: " + e.Message);
   }
  }

  void AlActivarEtapa(int etapa) {
   if (w == null) return;
   w.WriteLine("EVT " + N(Planetarium.GetUniversalTime()) + " stage "
    + etapa.ToString(Inv));
  }

  void Cerrar() {
   if (w == null) return;
   try {
    // The finally closes the writer even if writing the END line throws, and the outer catch logs
    // the error.
    try { w.WriteLine("END " + N(Planetarium.GetUniversalTime())); } finally { w.Close(); }
   } catch (Exception e) {
    Debug.LogError("[KoogleRecorder] can't end: " + e.Message);
   }
   // w is cleared even when closing fails, so a broken writer is never reused.
   w = null;
  }

  /// <summary>
  /// Round-trip format with invariant culture keeps '.' as the decimal mark, and the value parses
  /// back exactly.
  /// </summary>
  static string N(double v) { return v.ToString("R", Inv); }
  static string F(float v) { return v.ToString("R", Inv); }

  static string Seguro(string s) {
   var sb = new StringBuilder();
   char[] malos = Path.GetInvalidFileNameChars();
   // A null name is treated as empty, and an empty result becomes "_", so the file name is never
   // blank.
   foreach (char c in s ?? "") {
    sb.Append(Array.IndexOf(malos, c) >= 0 ? '_' : c);
   }
   return sb.Length > 0 ? sb.ToString() : "_";
  }
 }
}
