/*
 * Drives one Grabador as the engine would: each test sets the active vessel and the statics, runs
 * Update frames that move both clocks by 1/16 s, then sends OnDestroy and reads the .kgr files
 * under a fresh temporary root, so every expected time follows from the frame counts.
 */
using System;
using System.IO;
using System.Linq;
using KoogleRecorder;
using UnityEngine;
using Xunit;

// The stand-in holds static state: the tests stay in one class, which xunit runs in turn.
public class GrabadorTests : IDisposable {
 const Vessel.Situations Aire = Vessel.Situations.FLYING, Tierra = Vessel.Situations.LANDED;
 /// <summary>
 /// xunit makes a new instance for each test, so each test gets a new empty root, which Dispose
 /// deletes.
 /// </summary>
 readonly string raiz = Directory.CreateTempSubdirectory().FullName;
 readonly Grabador g = new Grabador();
 readonly Vessel v = Nave("K");

 /// <summary>
 /// Statics keep values from the previous test, so the root and both clocks are reset before Start.
 /// </summary>
 public GrabadorTests() {
  KSPUtil.ApplicationRootPath = raiz;
  Time.realtimeSinceStartup = 0;
  Planetarium.ut = 0;
  FlightGlobals.ActiveVessel = v;
  g.SendMessage("Start");
 }

 public void Dispose() {
  g.SendMessage("OnDestroy");
  Directory.Delete(raiz, true);
 }

 static Vessel Nave(string nombre) {
  var n = new Vessel { vesselName = nombre, mainBody = new CelestialBody { bodyName = "Kerbin" } };
  for (int i = 0; i < 3; i++) n.parts.Add(new Part { partName = "p" + i });
  return n;
 }

 // Frames of 1/16 s, exact in binary.
 void Cuadros(int n, Vessel.Situations sit = Aire) {
  for (int i = 0; i < n; i++) {
   FlightGlobals.ActiveVessel?.situation = sit;
   Time.realtimeSinceStartup += 0.0625f;
   Planetarium.ut += 0.0625;
   g.SendMessage("Update");
  }
 }

 string[] Archivos() {
  return Directory.GetFiles(raiz, "*.kgr", SearchOption.AllDirectories).Order(StringComparer.Ordinal).ToArray();
 }

 /// <summary>
 /// Closes the recording so its END line is written, then reads the first file in name order.
 /// </summary>
 string[] Fin() {
  g.SendMessage("OnDestroy");
  return File.ReadAllLines(Archivos()[0]);
 }

 [Fact]
 public void DespegueAbreArchivoConCabecera() {
  v.vesselName = "a/b";
  HighLogic.SaveFolder = null;
  Cuadros(1, Vessel.Situations.PRELAUNCH);
  Cuadros(1, Tierra);
  Cuadros(1, Vessel.Situations.SPLASHED);
  Assert.Empty(Archivos());
  Cuadros(1);
  // A null SaveFolder gives the partida folder in the path and an empty save value in the header,
  // and the slash in the name becomes an underscore.
  Assert.Matches(@"GameData/KoogleRecorder/PluginData/Grabaciones/partida/\d{8}-\d{6} a_b\.kgr$", Archivos().Single());
  var l = Fin();
  Assert.Equal("KOOGLERECORDER 1|recorder = 1.0.0|ksp = " + VersioningBase.GetVersionString()
   + "|save = |vessel = a/b|pid = " + v.id.ToString("N") + "|type = Ship|start = 0.25|SNAP 0.25|VESSEL",
   string.Join("|", l.Take(10)));
  Assert.Equal("ENDSNAP|B Kerbin|S 0.25|END 0.25", string.Join("|", l.Skip(18).Select(x => x.Split(';')[0])));
 }

 [Fact]
 public void MuestrasCadaDecimaOMedioSegundoEnElMarcoDelCuerpo() {
  // The body turned 120 degrees about (1,1,1): orbital x and surface y are z and x in its frame.
  v.mainBody.bodyTransform.rotation = new Quaternion { x = 0.5f, y = 0.5f, z = 0.5f, w = 0.5f };
  v.obt_velocity = new Vector3d { x = 1 };
  v.srf_velocity = new Vector3d { y = 2 };
  // The counts fit a 0.1 s step at rate 1 and a 0.5 s step under warp or while packed: 9 samples
  // from 0.0625 to 1.0625, one at 1.5625 under warp, and the packed frame at 2.0625 makes 11.
  Cuadros(17);
  TimeWarp.CurrentRate = 4;
  Cuadros(16);
  TimeWarp.CurrentRate = 1;
  v.packed = true;
  Cuadros(1);
  // Flushed after 2 s, while open.
  Assert.Equal(11, File.ReadAllLines(Archivos()[0]).Count(x => x.StartsWith("S ")));
  Cuadros(15);
  v.mainBody = new CelestialBody { bodyName = "Mun" };
  Cuadros(8);
  var l = Fin();
  Assert.Equal(14, l.Count(x => x.StartsWith("S ")));
  Assert.Equal(["B Kerbin", "B Mun"], l.Where(x => x.StartsWith("B ")));
  Assert.StartsWith("S 3.5625;", l[^2]);
  Assert.Contains(";0;0;1;2;0;0;", l.First(x => x.StartsWith("S ")));
 }

 [Fact]
 public void FotoAlCambiarPiezasComoMuchoUnaPorSegundo() {
  Cuadros(4);
  v.parts.RemoveAt(2);
  Cuadros(20);
  var l = Fin();
  // The part removed after 0.25 shows only in the second snapshot at 1.125, so the 5 part lines
  // are 3 plus 2.
  Assert.Equal(["SNAP 0.0625", "SNAP 1.125"], l.Where(x => x.StartsWith("SNAP ")));
  Assert.Equal(5, l.Count(x => x.StartsWith("\tpart = ")));
 }

 [Fact]
 public void EtapaSoloMientrasGraba() {
  GameEvents.onStageActivate.Fire(2);
  Cuadros(1);
  GameEvents.onStageActivate.Fire(1);
  // Stage 2 fires before any frame has opened a file and is dropped, and stage 1 takes the time of
  // the one frame run.
  Assert.Equal(["EVT 0.0625 stage 1"], Fin().Where(x => x.StartsWith("EVT")));
 }

 [Fact]
 public void TreintaSegundosEnTierraCierranYUnSaltoReiniciaElReloj() {
  Cuadros(1);
  Cuadros(320, Tierra);
  Cuadros(1);
  Cuadros(492, Tierra);
  v.vesselName = "";
  Cuadros(1);
  var l = Fin();
  // Ground time restarts after the flying frame at 20.125, and the expected end, 50.25, is the
  // first frame more than 30 s past the landed frame at 20.1875.
  Assert.StartsWith("S 50.25;", l[^2]);
  Assert.Equal("END 50.25", l[^1]);
  // A new lift-off opens a new file, which names its body again.
  Assert.EndsWith(" _.kgr", Archivos()[1]);
  Assert.Contains("B Kerbin", File.ReadAllLines(Archivos()[1]));
 }

 [Fact]
 public void CambiarDeNaveMorirOIrseCierran() {
  Cuadros(1);
  var z = Nave("Z");
  FlightGlobals.ActiveVessel = z;
  Cuadros(1);
  z.state = Vessel.State.DEAD;
  Cuadros(2);
  FlightGlobals.ActiveVessel = Nave("Y");
  Cuadros(1);
  FlightGlobals.ActiveVessel = null;
  Cuadros(1);
  // K ends at the switch to Z, Z ends on the first frame after its death, and Y ends when no
  // vessel is active.
  Assert.Equal(["END 0.125", "END 0.375", "END 0.1875"], Archivos().Select(f => File.ReadLines(f).Last()));
 }

 [Fact]
 public void ArchivoQueNoAbreSeReintentaElSiguienteCuadro() {
  // GameData as a file leaves no folder to make under it.
  File.WriteAllText(raiz + "/GameData", "");
  var err = Console.Error;
  var log = new StringWriter();
  Console.SetError(log);
  Cuadros(1);
  Console.SetError(err);
  Assert.Contains("[KoogleRecorder] can't record", log.ToString());
  File.Delete(raiz + "/GameData");
  // Fails after the open, and closes the file.
  var c = v.mainBody;
  v.mainBody = null;
  Cuadros(1);
  Assert.NotEmpty(File.ReadAllText(Archivos()[0]));
  v.mainBody = c;
  Cuadros(1);
  // Index 7 is the start line, as in the header checked in the first test, and 0.1875 is the third
  // frame, the one right after the frame that failed with no body.
  Assert.Equal("start = 0.1875", File.ReadAllLines(Archivos()[^1])[7]);
 }
}
