/*
 * Creates a main and an ENG database with version "2.0", opens both through TextProvider, then
 * prints lookups for keys in both, in ENG only and in neither.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MelbeBex.Common.External.Text;

// Builds an ENG and a main-language text database in a temp folder and looks texts up in them.
String folder = Path.Combine(Path.GetTempPath(), "MelbeBexExample");
// Both databases are written into this folder, so it must exist first; an existing folder is left
// as it is.
Directory.CreateDirectory(folder);
String main = Path.Combine(folder, "SWE.sdf");
String eng = Path.Combine(folder, "ENG.sdf");
TextDBCreator.CreateCeDatabase(main, "2.0", new Dictionary<Int32, String> { { 1, "Hej" }, { 2, "Spara" } }, false);
TextDBCreator.CreateCeDatabase(eng, "2.0", new Dictionary<Int32, String> { { 1, "Hello" }, { 2, "Save" }, { 3, "Quit" } }, true);

TextProvider texts = TextProvider.Instance;
// Uses the same version string the databases were created with.
Console.WriteLine("Opened: " + texts.SetupCompactEdition("2.0", main, eng));
Console.WriteLine("1: " + texts.GetText(1));
Console.WriteLine("2 in ENG: " + texts.GetTextENG(2));
Console.WriteLine("3 (only in ENG): " + texts.GetText(3));
Console.WriteLine("4 (nowhere): " + texts.GetText(4, "<missing>"));
texts.Dispose();
