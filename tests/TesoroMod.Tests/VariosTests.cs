/*
 * Tests two helpers in the plugin: the map-image export and the WAV loader. `Escondites.Siluetas`
 * writes a plain PGM image of the land around each hiding place into a temporary folder. The test
 * checks the header, the size, two sample pixels and the log line. `Wav` writes a small WAV file
 * byte by byte and passes it to the plugin's private `CargarWav` through reflection.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace TesoroMod.Tests
{
    [Collection("mundo")]
    public class VariosTests
    {
        readonly MundoCargado mundo;
        public VariosTests(MundoCargado m) { mundo = m; }

        [Fact]
        public void LasSiluetasDibujanLaTierraDeCadaEscondite()
        {
            // A GUID-named folder keeps each run's files apart.
            string carpeta = Path.Combine(Path.GetTempPath(), "siluetas-" + System.Guid.NewGuid().ToString("N"));
            Escondites.Siluetas(carpeta, new ManualLogSource("pruebas"));
            string[] pgm = Directory.GetFiles(carpeta, "*_cerca.pgm");
            Assert.Equal(17, pgm.Length);
            string[] lineas = File.ReadAllLines(Path.Combine(carpeta, "happy_bay_cerca.pgm"));
            // "P2" marks the plain-text PGM format, followed by width, height and maximum grey
            // value.
            Assert.Equal(new[] { "P2", "480 480", "255" }, lineas.Take(3));
            Assert.Equal(480, lineas.Length - 3);
            // The centre pixel, at row 240 and column 240 after the three header lines, must be
            // 62, while the top-left corner must be 0.
            Assert.Equal("62", lineas[3 + 240].Split(' ')[240]);
            Assert.Equal("0", lineas[3].Split(' ')[0]);
            Assert.Contains("[Aviso] siluetas: 17 / aestra_abbey", mundo.Registro);
            Directory.Delete(carpeta, true);
        }

        /// <summary>
        /// The header leaves the RIFF size, byte rate and block align as zeros. The data chunk
        /// holds `muestras` 16-bit zero values, so for Wav(2, 16, none, 8) there are 16 bytes,
        /// which the loader must read as 4 stereo frames.
        /// </summary>
        static AudioClip Wav(short canales, short bits, byte[] antesDeDatos, int muestras)
        {
            List<byte> b = new List<byte>();
            b.AddRange(Encoding.ASCII.GetBytes("RIFF")); b.AddRange(new byte[4]); b.AddRange(Encoding.ASCII.GetBytes("WAVEfmt "));
            b.AddRange(System.BitConverter.GetBytes(16)); b.AddRange(System.BitConverter.GetBytes((short)1)); b.AddRange(System.BitConverter.GetBytes(canales));
            b.AddRange(System.BitConverter.GetBytes(22050)); b.AddRange(new byte[6]); b.AddRange(System.BitConverter.GetBytes(bits));
            b.AddRange(antesDeDatos);
            b.AddRange(Encoding.ASCII.GetBytes("data")); b.AddRange(System.BitConverter.GetBytes(muestras * 2)); b.AddRange(new byte[muestras * 2]);
            string ruta = Path.GetTempFileName();
            File.WriteAllBytes(ruta, b.ToArray());
            AudioClip clip = (AudioClip)AccessTools.Method(typeof(Plugin), "CargarWav").Invoke(Plugin.Instancia, new object[] { ruta });
            File.Delete(ruta);
            return clip;
        }

        [Fact]
        public void ElLectorDeWavConEstereoUnTrozoImparYOtrosBits()
        {
            AudioClip estereo = Wav(2, 16, new byte[0], 8);
            Assert.Equal(2, estereo.channels);
            Assert.Equal(4, estereo.samples);
            Assert.Equal(22050, estereo.frequency);

            // The chunk declares 3 bytes but carries a fourth pad byte, so the reader has to round
            // odd chunk sizes up to reach the "data" chunk.
            byte[] impar = Encoding.ASCII.GetBytes("LIST").Concat(System.BitConverter.GetBytes(3)).Concat(new byte[] { 1, 2, 3, 0 }).ToArray();
            Assert.Equal(6, Wav(1, 16, impar, 6).samples);

            // An 8-bit file gives null and a log line, not a clip.
            Assert.Null(Wav(1, 8, new byte[0], 6));
            Assert.Contains("no es un wav de 16 bits", mundo.Registro);
        }
    }
}
