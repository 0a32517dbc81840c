using System;
using System.Globalization;
using System.IO;
using System.Linq;
using KoogleRecorder;
using UnityEngine;
using Xunit;

// The stand-in holds static state, so every test stays in this one class, which xunit runs in turn.
public class GrabadorTests : IDisposable {
 const Vessel.Situations Aire = Vessel.Situations.FLYING, Tierra = Vessel.Situations.LANDED;
 readonly string raiz = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
 readonly Grabador g = new Grabador();
 readonly Vessel v = Nave("K");

 public GrabadorTests() {
  Directory.CreateDirectory(raiz);
  KSPUtil.ApplicationRootPath = raiz;
  HighLogic.SaveFolder = "s";
  TimeWarp.CurrentRate = 1f;
  Time.realtimeSinceStartup = 0f;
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
  for (int i = 0; i < 3; i++) n.parts.Add(new Part { partName = "p" + i, mass = 1f });
  return n;
 }

 // Frames of 1/16 s, exact in binary, so the intervals fall cleanly.
 void Cuadros(int n, Vessel.Situations sit = Aire) {
  for (int i = 0; i < n; i++) {
   FlightGlobals.ActiveVessel?.situation = sit;
   Time.realtimeSinceStartup += 0.0625f;
   Planetarium.ut += 0.0625;
   g.SendMessage("Update");
  }
 }

 string[] Archivos() { return Directory.GetFiles(raiz, "*.kgr", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal).ToArray(); }

 string[] Fin() {
  g.SendMessage("OnDestroy");
  return File.ReadAllLines(Archivos()[0]);
 }

 [Fact]
 public void DespegueAbreArchivoConCabecera() {
  v.vesselName = "a/b";
  HighLogic.SaveFolder = null;
  Cuadros(2, Vessel.Situations.PRELAUNCH);
  Cuadros(2, Tierra);
  Cuadros(2, Vessel.Situations.SPLASHED);
  Assert.Empty(Archivos());
  Cuadros(1);
  string f = Archivos().Single();
  Assert.Equal(Path.Combine(raiz, "GameData", "KoogleRecorder", "PluginData", "Grabaciones", "partida"),
   Path.GetDirectoryName(f));
  Assert.Matches(@"^\d{8}-\d{6} a_b\.kgr$", Path.GetFileName(f));
  var l = Fin();
  Assert.Equal("KOOGLERECORDER 1|recorder = 1.0.0|ksp = " + VersioningBase.GetVersionString()
   + "|save = |vessel = a/b|pid = " + v.id.ToString("N") + "|type = Ship|start = 0.4375|SNAP 0.4375|VESSEL",
   string.Join("|", l.Take(10)));
  Assert.Equal("ENDSNAP|B Kerbin", string.Join("|", l.Skip(18).Take(2)));
  Assert.StartsWith("S 0.4375;", l[20]);
  Assert.Equal("END 0.4375", l[21]);
 }

 [Fact]
 public void MuestrasCadaDecimaOMedioSegundoEnElMarcoDelCuerpo() {
  float s = (float)Math.Sqrt(0.5);
  v.mainBody.bodyTransform.rotation = new Quaternion(0, 0, s, s);
  v.obt_velocity = new Vector3d(1, 0, 0);
  v.srf_velocity = new Vector3d(0, 2, 0);
  Cuadros(17);
  TimeWarp.CurrentRate = 4f;
  Cuadros(16);
  TimeWarp.CurrentRate = 1f;
  v.packed = true;
  Cuadros(1);
  // Flushed after two seconds, though still open.
  Assert.Equal(11, File.ReadAllLines(Archivos()[0]).Count(x => x.StartsWith("S ")));
  Cuadros(15);
  v.mainBody = new CelestialBody { bodyName = "Mun" };
  Cuadros(8);
  var l = Fin();
  Assert.Equal(14, l.Count(x => x.StartsWith("S ")));
  Assert.Equal(new[] { "B Kerbin", "B Mun" }, l.Where(x => x.StartsWith("B ")));
  Assert.StartsWith("S 3.5625;", l[l.Length - 2]);
  // The body is turned 90 degrees about z, so orbital (1,0,0) is (0,-1,0) in its frame.
  var vel = l.First(x => x.StartsWith("S ")).Split(';').Skip(8).Take(6)
   .Select(x => Math.Round(double.Parse(x, CultureInfo.InvariantCulture), 5));
  Assert.Equal(new double[] { 0, -1, 0, 2, 0, 0 }, vel);
 }

 [Fact]
 public void FotoAlCambiarPiezasComoMuchoUnaPorSegundo() {
  Cuadros(4);
  v.parts.RemoveAt(2);
  Cuadros(20);
  var l = Fin();
  Assert.Equal(new[] { "SNAP 0.0625", "SNAP 1.125" }, l.Where(x => x.StartsWith("SNAP ")));
  Assert.Equal(5, l.Count(x => x.StartsWith("\tpart = ")));
 }

 [Fact]
 public void EtapaSoloMientrasGraba() {
  GameEvents.onStageActivate.Fire(2);
  Cuadros(1);
  GameEvents.onStageActivate.Fire(1);
  Assert.Equal(new[] { "EVT 0.0625 stage 1" }, Fin().Where(x => x.StartsWith("EVT")));
 }

 [Fact]
 public void TreintaSegundosEnTierraCierranYUnSaltoReiniciaElReloj() {
  Cuadros(1);
  Cuadros(320, Tierra);
  Cuadros(1);
  Cuadros(482, Tierra);
  Cuadros(10, Tierra);
  v.vesselName = "";
  Cuadros(1);
  var l = Fin();
  Assert.StartsWith("S 50.25;", l[l.Length - 2]);
  Assert.Equal("END 50.25", l.Last());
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
  g.SendMessage("OnDestroy");
  Assert.Equal(new[] { "END 0.125", "END 0.375", "END 0.1875" }, Archivos().Select(f => File.ReadLines(f).Last()));
 }

 [Fact]
 public void ArchivoQueNoAbreSeReintentaElSiguienteCuadro() {
  // GameData as a file leaves no folder to make under it.
  File.WriteAllText(Path.Combine(raiz, "GameData"), "");
  var err = Console.Error;
  var log = new StringWriter();
  Console.SetError(log);
  Cuadros(1);
  Console.SetError(err);
  Assert.Contains("[KoogleRecorder] can't record", log.ToString());
  File.Delete(Path.Combine(raiz, "GameData"));
  Cuadros(1);
  Assert.Equal("start = 0.125", Fin()[7]);
 }
}
