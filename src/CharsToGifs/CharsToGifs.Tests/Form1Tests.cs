/*
 * Runs Form1 from its entry point and, through reflection, its private steps: unpacking an SFF
 * file into PNG sprites with transparent backgrounds, padding sprites into frames of one size
 * aligned on their axis points, and writing frame delays into a GIF. Call invokes a private
 * instance method by name, and NewDir gives each test a fresh temporary folder. The sprite test
 * reads an SFF fixture from the test output folder and sets the working directory there before the
 * steps run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace CharsToGifs.Tests
{
    public class Form1Tests
    {
        static readonly string testDir = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// GetMethod with NonPublic and Instance finds only private or internal instance methods.
        /// Exceptions thrown inside the method reach the test wrapped in TargetInvocationException.
        /// </summary>
        static object Call(Form1 form, string method, params object[] args)
        {
            return typeof(Form1).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
        }

        static string NewDir()
        {
            // A random folder name keeps each test's output apart from every other test's.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }

        [Fact]
        public void MainOpensForm1WithItsButtonAndFolderFields()
        {
            Form shown = null;
            string[] controls = null;
            // Idle fires repeatedly once Main's message loop is running, so the null check on
            // shown makes the handler act only once. Closing the main form ends Application.Run,
            // which lets the Invoke below return.
            EventHandler close = (s, e) =>
            {
                if (shown != null) return;
                shown = Application.OpenForms[0];
                // Names and texts are copied before Close, because closing the main form disposes
                // it and its controls.
                controls = shown.Controls.Cast<Control>().Select(c => c.Name + ":" + c.Text).ToArray();
                shown.Close();
            };
            Application.Idle += close;
            // The finally block removes the static Idle handler even if Main throws.
            try { typeof(Form1).Assembly.EntryPoint.Invoke(null, null); }
            finally { Application.Idle -= close; }
            Assert.IsType<Form1>(shown);
            Assert.Contains("button1:открыть файл", controls);
            Assert.Contains(controls, c => c.StartsWith("tB_OutputImageDir:"));
            Assert.Contains(controls, c => c.StartsWith("tB_OutputAnimDir:"));
        }

        [Fact]
        public void SpriteStepUnpacksTransparentSpritesOnlyIntoAnEmptyFolder()
        {
            string output = Path.Combine(NewDir(), "testchar");
            var form = new Form1();
            typeof(Form1).GetField("sfffile", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(form, Path.Combine(testDir, "data", "testchar", "testchar.sff"));
            Environment.CurrentDirectory = testDir;
            // The second Sff2pngStart runs on a folder that already holds files. The alpha checks
            // below fail if it overwrote the transparent PNGs.
            Call(form, "Sff2pngStart", output);
            Call(form, "makeTrancepareny", output);
            Call(form, "Sff2pngStart", output);
            var defs = (List<Def>)Call(form, "readDef", output);
            Assert.Equal(new[] { "0 0 10 30", "0 1 12 30", "0 2 10 30", "200 0 8 20" },
                defs.Select(d => d.group + " " + d.index + " " + d.x + " " + d.y));
            foreach (Def def in defs)
                using (var png = new Bitmap(def.name))
                {
                    // Transparent corners show that the background colour was cleared. The blue
                    // pixel checked below shows that sprite colours were kept.
                    Assert.Equal(0, png.GetPixel(0, 0).A);
                    Assert.Equal(0, png.GetPixel(png.Width - 1, png.Height - 1).A);
                }
            using (var png = new Bitmap(defs[0].name))
                Assert.Equal(Color.Blue.ToArgb(), png.GetPixel(10, 10).ToArgb());
        }

        /// <summary>
        /// The new bitmap starts fully transparent. The only red pixel is placed at the returned
        /// axis, so after alignment it marks where that axis landed.
        /// </summary>
        static Def Sprite(string folder, string name, int width, int height, int x, int y)
        {
            string path = Path.Combine(folder, name + ".png");
            using (var bitmap = new Bitmap(width, height))
            {
                bitmap.SetPixel(x, y, Color.Red);
                bitmap.Save(path);
            }
            return new Def { name = path, x = x, y = y };
        }

        [Fact]
        public void ResizeBitmapsWritesFramesOfOneSizeAlignedOnTheAxis()
        {
            string sprites = NewDir(), frames = NewDir();
            // For a (3×3, axis 2,2) and b (5×2, axis 1,1), the widest extents are 2 left and 4
            // right of the axis, and 2 above and 1 below it. That gives 6×3 frames with the axis
            // at (2,2).
            var defs = new List<Def> { Sprite(sprites, "a", 3, 3, 2, 2), Sprite(sprites, "b", 5, 2, 1, 1) };
            Call(new Form1(), "ResizeBitmaps", defs, frames);
            string[] files = Directory.GetFiles(frames).OrderBy(f => f).ToArray();
            Assert.Equal(new[] { "0001.png", "0002.png" }, files.Select(Path.GetFileName));
            foreach (string file in files)
                using (var frame = new Bitmap(file))
                {
                    Assert.Equal(new Size(6, 3), frame.Size);
                    Assert.Equal(Color.Red.ToArgb(), frame.GetPixel(2, 2).ToArgb());
                }
        }

        [Fact]
        public void WriteDelayByteWritesEachFramesTicksInOrder()
        {
            // This is a minimal frame: a graphic control extension whose delay field (bytes 4 and
            // 5) starts at zero, followed by a 1×1 image.
            byte[] frame = { 0x21, 0xF9, 4, 0, 0, 0, 0, 0, 0x2C, 0, 0, 0, 0, 1, 0, 1, 0, 0, 2, 2, 0x44, 1, 0 };
            byte[] screen = { 1, 0, 1, 0, 0x80, 0, 0, 0x21, 0x21, 0x21, 255, 255, 255 };
            string gif = Path.Combine(NewDir(), "a.gif");
            File.WriteAllBytes(gif, Encoding.ASCII.GetBytes("GIF89a").Concat(screen)
                .Concat(frame).Concat(frame).Concat(frame).Concat(frame).Concat(new byte[] { 0x3B }).ToArray());
            Call(new Form1(), "writeDelayByte", gif, new List<int> { 5, 12, 20, 60 });
            byte[] bytes = File.ReadAllBytes(gif);
            // Only the low delay byte is read. The colour bytes 0x21 are never followed by 0xF9,
            // so only the four extensions match.
            var delays = Enumerable.Range(0, bytes.Length - 1).Where(i => bytes[i] == 0x21 && bytes[i + 1] == 0xF9).Select(i => bytes[i + 4]);
            Assert.Equal(new byte[] { 8, 20, 33, 101 }, delays);
        }
    }
}
