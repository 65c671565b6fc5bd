/*
 * Walks a folder tree the user picks, pairs each .sff sprite file with an .air animation file met
 * along the way, and turns every animation into an animated GIF. For each pair, the external
 * sff2png.exe from the working directory extracts sprites into PNG files plus a 0-sff.def index
 * inside a folder named after the .sff file. Corner colours are then made transparent, and the
 * .air file is read block by block to pick each animation's sprites. Those sprites are padded to
 * one canvas aligned on their axis points, encoded with WPF's GifBitmapEncoder, and the saved GIF
 * is patched in place with frame delays. The steps must run in that order, since each one reads
 * the files the previous step wrote.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Drawing.Text;
using System.Diagnostics;
using System.Runtime.InteropServices;
namespace CharsToGifs
{
    using System.Windows.Media.Imaging;
    using System.Windows.Interop;
    using System.Windows;
    
    public partial class Form1 : Form
    {
        /// <summary>
        /// searchFiles stores the latest .sff and .air paths here, and processing starts only once
        /// both are non-empty. Both are reset to "" afterwards, so a lone file stays pending and
        /// pairs with the next file of the other kind, even one from another folder.
        /// </summary>
        string sfffile="",airfile="",gamedir="";
        string originalCharDirectory;
        /// <summary>
        /// File name prefix passed to sff2png. readDef depends on it to find "0-sff.def" in the
        /// same output folder, so both uses must stay in step.
        /// </summary>
        string outputFileName ="0";
        List<string> mugendirs = new List<string>
        {
            "char","stage","data","font","plugins","sound","docs","Elecbyte.MUGEN.libs","Microsoft.VC90.CRT"
        };

        /// <summary>
        /// Frees the GDI bitmap handle that Bitmap.GetHbitmap returns in CreateGifAnimations. The
        /// garbage collector does not track that handle.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        public Form1()
        {
            InitializeComponent();
        }

        private void button1_Click(object sender, EventArgs e)
        {

            FolderBrowserDialog dlg = new FolderBrowserDialog();
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string folderName = dlg.SelectedPath;
                searchFiles(folderName);
            }
            // Shown whether the dialog was confirmed or cancelled, and only after the whole
            // search, which runs synchronously on the UI thread.
            System.Windows.Forms.MessageBox.Show("Im Done");
        }
        /// <summary>
        /// Recursive walk with a depth budget i. The chosen folder starts at 4 and each level down
        /// subtracts one, so entries four levels below the root arrive with i == 0. Those are
        /// handled only if they are files, and directories at that depth are not opened. Extension
        /// checks use case-sensitive Equals, so ".SFF" is not matched.
        /// </summary>
        void searchFiles(string path,int i=4)
        {
            if(i>0)
                if (Directory.Exists(path))
                {
                    originalCharDirectory = path;
                    List<string> subDirs = Directory.GetFileSystemEntries(path).ToList();
                    foreach (string file in subDirs)
                    {
                        // GetDirectoryName gives the entry's full parent path. gamedir takes that
                        // path whenever it is not equal to one of the names in mugendirs.
                        IEnumerable<string> matchingMugenDirs = mugendirs.Where(x => x == Path.GetDirectoryName(file));
                        if (matchingMugenDirs.Count() == 0)
                        {
                            gamedir = Path.GetDirectoryName(file);
                        }
                        searchFiles(file, i - 1);
                    }
                }
                else if (File.Exists(path))
                {
                    string extension = Path.GetExtension(path);
                    if (extension.Equals(".sff"))
                    {
                        sfffile = path;
                    }
                    else if (extension.Equals(".air"))
                    {
                        airfile = path;
                    }
                    // Output folders are the text box value with the .sff base name appended
                    // directly, so the box text needs a trailing backslash. For example,
                    // "...\animation\" plus "fighter" gives "...\animation\fighter".
                    if (!sfffile.Equals("") && !airfile.Equals(""))
                    {
                        string outputCharDirectory = tB_OutputImageDir.Text + Path.GetFileNameWithoutExtension(sfffile);
                        string outputAnimDirectory = tB_OutputAnimDir.Text + Path.GetFileNameWithoutExtension(sfffile);
                        // Substring(0, 3) takes a drive root such as "C:\", so the path must start
                        // with a drive letter.
                        CheckDiscFreeSpace(path.Substring(0, 3));
                        Sff2pngStart(outputCharDirectory);
                        makeTrancepareny(outputCharDirectory);
                        CreateGifAnimations(outputCharDirectory, outputAnimDirectory);
                        sfffile = "";
                        airfile = "";
                    }
                    searchFiles(path, -1);

                }
                else
                {

                }
            else if (i == 0)
                if (File.Exists(path))
                {
                    // At the depth limit, files go through the same pairing and processing as in
                    // the branch above.
                    string extension = Path.GetExtension(path);
                    if (extension.Equals(".sff"))
                    {
                        sfffile = path;
                    }
                    else if (extension.Equals(".air"))
                    {
                        airfile = path;
                    }
                    if (!sfffile.Equals("") && !airfile.Equals(""))
                    {
                        string outputCharDirectory = tB_OutputImageDir.Text + Path.GetFileNameWithoutExtension(sfffile);
                        string outputAnimDirectory = tB_OutputAnimDir.Text + Path.GetFileNameWithoutExtension(sfffile);
                        CheckDiscFreeSpace(path.Substring(0, 3));
                        Sff2pngStart(outputCharDirectory);
                        makeTrancepareny(outputCharDirectory);
                        CreateGifAnimations(outputCharDirectory, outputAnimDirectory);
                        sfffile = "";
                        airfile = "";
                    }
                    searchFiles(path, -1);
                }
                else { }
            else
            {
            }
        }
        /// <summary>
        /// Extraction is skipped when the output folder already holds any file, so a rerun reuses
        /// earlier PNGs. WaitForExit returns after at most 120 s even if the tool is still running,
        /// and the later steps then read whatever files exist.
        /// </summary>
        void Sff2pngStart(string outputCharDirectory)
        {
            string sff2pngPath = Environment.CurrentDirectory + "\\sff2png.exe";
            CreateDirectory(outputCharDirectory);
            List<string> files = Directory.GetFiles(outputCharDirectory).ToList();
            if (files.Count == 0)
            {
                Process proc = new Process();
                proc.StartInfo.FileName = sff2pngPath;
                // Arguments are the quoted .sff path and the quoted output prefix,
                // outputCharDirectory\0.
                proc.StartInfo.Arguments = '\"' + sfffile + "\" " + '\"' + Path.Combine(outputCharDirectory, outputFileName) + '\"';
                proc.Start();
                proc.WaitForExit(120000);
            }
        }
        void CreateGifAnimations(string outputCharDirectory, string outputAnimDirectory)
        {
            List<Def> defs = readDef(outputCharDirectory);
            List<Def> Animatedefs = new List<Def>();
            Air air;
            List<int> tick = new List<int>();
            StreamReader sr = new StreamReader(airfile);
            air = new Air();
            string line;
            while ((line = sr.ReadLine()) != null)
            {
                // A blank line closes the current animation block. A block not followed by a blank
                // line is never written, and an existing GIF is left untouched, so reruns only add
                // missing ones.
                if (line.Equals(""))
                {
                    if (air != null && Animatedefs.Count() > 0)
                    {
                        // The block's comment names both the frame folder and the GIF. Replacing
                        // '/' keeps it from creating a subfolder.
                        string folderName = Path.Combine(outputCharDirectory, air.comment.Replace("/", " "));
                        string path = Path.Combine(outputAnimDirectory, Path.GetFileName(folderName) + ".gif");
                        if (!File.Exists(path))
                        {
                            Createdir(folderName);
                            Createdir(outputAnimDirectory);
                            ResizeBitmaps(Animatedefs, folderName);
                            GifBitmapEncoder e = new GifBitmapEncoder();
                            // Frames are added in the order Directory.GetFiles returns the
                            // numbered PNGs that ResizeBitmaps wrote.
                            foreach (string file in Directory.GetFiles(folderName))
                            {
                                using (Bitmap rezultImage = new Bitmap(file))
                                {
                                    IntPtr h = rezultImage.GetHbitmap();
                                    BitmapSource i = Imaging.CreateBitmapSourceFromHBitmap(h, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                                    e.Frames.Add(BitmapFrame.Create(i));
                                    DeleteObject(h);
                                    h = IntPtr.Zero;
                                }
                            }
                            using (FileStream stream = new FileStream(path, FileMode.Create))
                            {
                                e.Save(stream);
                            }
                            // GifBitmapEncoder has no per-frame delay setting, so writeDelayByte
                            // patches the delays into the saved file, consuming tick in order.
                            writeDelayByte(path, tick);
                        }
                        tick.Clear();
                        air.clear();
                        Animatedefs.Clear();
                    }
                    continue;
                }
                else if (line[0].Equals(';'))
                {
                    // For "; name" lines, everything after the first two characters becomes the
                    // name. A shorter ';' line takes the name from the next line, from its last
                    // space up to but not including its final character. For example, "[Begin
                    // Action 200]" gives " 200", leading space included. End of file here returns
                    // without writing the pending block.
                    if (line.Length > 2)
                        air.comment = line.Substring(2);
                    else
                    {
                        if ((line = sr.ReadLine()) != null)
                        {
                            air.comment = (line.Substring(line.LastIndexOf(" "), line.Length - line.LastIndexOf(" ") - 1));
                        }
                        else
                            return;
                    }
                    continue;
                }
                else if (int.TryParse(line[0].ToString(), out int num))
                {
                    // Frame lines start with a digit and hold group, index, x, y, ticks. Lines
                    // starting with '-' or any non-digit are ignored. A tick is stored for every
                    // frame line, but a sprite is stored only when the trimmed group and index
                    // strings match a def entry.
                    string[] fields = line.Split(',');
                    air.group = fields[0].TrimStart();
                    air.index = fields[1].TrimStart();
                    air.x = int.Parse(fields[2].TrimStart());
                    air.y = int.Parse(fields[3].TrimStart());
                    tick.Add(int.Parse(fields[4].TrimStart()));

                    Def spriteDef = defs.FirstOrDefault(x => x.group.Equals(air.group) && x.index.Equals(air.index));
                    if (spriteDef != null)
                    {
                        Animatedefs.Add(spriteDef);


                    }
                }
            }
        }
        /// <summary>
        /// Pads every sprite to one canvas so that each sprite's axis point lands at (maxX, maxY).
        /// Callers pass only non-empty lists, since Max throws on an empty one.
        /// </summary>
        void ResizeBitmaps(List<Def> Animatedefs, string folderName)
        {
            int name = 1;
            int maxX = Animatedefs.Max(x => x.x);
            int maxY = Animatedefs.Max(y => y.y);
            // Width needed is maxX - x + width. For example, sprites (x=10, width 40) and (x=25,
            // width 30) give maxX 25 and widths 55 and 30. The canvas is then 55 wide, and the two
            // sprites are drawn at 15 and 0.
            List<System.Drawing.Size> sizes = Animatedefs.Select(d => { using (Bitmap b = new Bitmap(d.name)) return new System.Drawing.Size(maxX - d.x + b.Width, maxY - d.y + b.Height); }).ToList();
            foreach (Def def in Animatedefs)
            {
                using (Bitmap image = new Bitmap(def.name))
                {
                    using (Bitmap cleanImage = new Bitmap(sizes.Max(s => s.Width), sizes.Max(s => s.Height)))
                    {
                        using (Graphics gr = Graphics.FromImage(cleanImage))
                        {
                            gr.Clear(Color.Transparent);
                            gr.DrawImage(image, new Rectangle(maxX - def.x, maxY - def.y, image.Width, image.Height));
                        }
                        // D4 padding (0001, 0002, ...) keeps name order equal to frame order up to
                        // 9999 frames.
                        cleanImage.Save(Path.Combine(folderName, (name++).ToString("D4") + ".png"));
                    }

                }
            }
        }
        void Createdir(string dir)
        {
            if (!Directory.Exists(dir)) CreateDirectory(dir);
        }
        /// <summary>
        /// Crops each sprite by its axis distance from the smallest axis in the list, so all axes
        /// end up at the same offset. Sprites already at the minimum are left alone.
        /// </summary>
        void cutBitmap(List<Def> defs)
        {
            if (defs.Count() == 0) return;
            int i, j;
            int minX = defs.Min(x => x.x);
            int minY = defs.Min(x => x.y);
            foreach (Def def in defs)
            {

                i = Math.Abs(def.x - minX);
                j = Math.Abs(def.y - minY);
                if (i <= 0 && j <= 0)
                    continue;
                // Up to 255 attempts. Out-of-memory triggers a full collection before retrying,
                // and IO errors are logged and retried.
                for (byte g = 0; g < 255; g++)
                {
                    try
                    {
                        using (MemoryStream ms = new MemoryStream())
                        {
                            using (Bitmap source = new Bitmap(def.name))
                            {
                                using (Bitmap croppedImage = source.Clone(new Rectangle(i, j, source.Width - i, source.Height - j), source.PixelFormat))
                                {
                                    croppedImage.Save(ms, ImageFormat.Png);
                                }
                            }
                            // The crop is buffered in memory before the file is deleted, because
                            // the Bitmap keeps its source file locked while open.
                            File.Delete(def.name);
                            using (var image = System.Drawing.Image.FromStream(ms))
                            {
                                image.Save(def.name);
                            }
                            // The trailing zero byte marks the file as processed (see
                            // CheckModifiedPNG).
                            WriteModifiedBytePNG(def.name);
                        }
                        break;
                    }

                    catch (OutOfMemoryException)
                    {
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                    }
                    catch (IOException e)
                    {
                        Console.WriteLine(e);
                    }
                    // Reached only if the last attempt also failed. In that case the whole process
                    // exits.
                    if (g == 254)
                    {
                        System.Windows.Forms.MessageBox.Show("не удается освободить память");
                        Environment.Exit(1);
                    }


                }
            }
        }
        /// <summary>
        /// Returns true when the file's last byte is 0, the marker WriteModifiedBytePNG appends. An
        /// empty file makes Seek(-1) throw.
        /// </summary>
        bool CheckModifiedPNG(string png)
        {
            using (FileStream fileStream = new FileStream(png, FileMode.Open))
            {
                fileStream.Seek(-1, SeekOrigin.End);
                if (fileStream.ReadByte() == 0)
                    return true;
                return false;
            }
        }
        /// <summary>
        /// Opening with FileMode.Open and seeking to the end appends one byte without changing the
        /// PNG data before it.
        /// </summary>
        void WriteModifiedBytePNG(string pngPath)
        {
            using (FileStream fileStream = new FileStream(pngPath, FileMode.Open))
            {
                fileStream.Seek(0, SeekOrigin.End);
                fileStream.WriteByte(0);
            }
        }
        /// <summary>
        /// Every line after "[Sprite]" must have at least five comma fields with integers in the
        /// fourth and fifth, so a blank or short line throws. The name field is later opened
        /// directly with new Bitmap, so it must resolve as a path just as written.
        /// </summary>
        List<Def> readDef(string outputCharDirectory)
        {
            List<Def> defs = new List<Def>();
            StreamReader sr = new StreamReader(Path.Combine(outputCharDirectory, outputFileName + "-sff.def"));
            string line;
            bool startRead = false;
            while ((line = sr.ReadLine()) != null)
            {
                if (line.Equals("[Sprite]"))
                {
                    startRead = true;
                    continue;
                }
                if (startRead)
                {
                    Def def = new Def();
                    string[] fields = line.Split(',');
                    def.group = fields[0].TrimStart();
                    def.index = fields[1].TrimStart();
                    def.name = fields[2].TrimStart();
                    def.x = int.Parse(fields[3].TrimStart());
                    def.y = int.Parse(fields[4].TrimStart());
                    defs.Add(def);
                }
            }
            return defs;
        }
        /// <summary>
        /// Counts the four corner colours and makes the most frequent one transparent. For example,
        /// corners red, red, blue, red give red a count of 3, so red becomes transparent.
        /// </summary>
        void makeTrancepareny(string outputCharDirectory)
        {
            List<string> files = Directory.GetFiles(outputCharDirectory).ToList();
            if (files.Count > 0)
            {
                foreach (string file in files)
                {
                    if (Path.GetExtension(file).Equals(".png"))
                    {
                        // Loading from a byte array leaves the file unlocked, so bmp can be saved
                        // back over it.
                        using (Bitmap bmp = new Bitmap(new MemoryStream(File.ReadAllBytes(file))))
                        {
                            Dictionary<Color, int> dict = new Color[]{bmp.GetPixel(0, 0),
                            bmp.GetPixel(bmp.Width-1, 0),
                            bmp.GetPixel(0, bmp.Height-1),
                            bmp.GetPixel(bmp.Width-1, bmp.Height-1)
                            }.GroupBy(x => x).ToDictionary(x => x.Key, x => x.Count());
                            // With a tie, such as two red and two blue, the first maximal entry
                            // the dictionary yields is taken.
                            var cornerColor = dict.FirstOrDefault(x => x.Value == dict.Values.Max()).Key;
                            // An already transparent corner colour is skipped, so rerunning leaves
                            // processed files unchanged.
                            if (cornerColor.A != 0)
                            {
                                bmp.MakeTransparent(cornerColor);
                                bmp.Save(file);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Scans the GIF for Graphic Control Extensions (21 F9 04 packed delayLo delayHi transIndex
        /// 00) that are directly followed by an image descriptor (2C). It overwrites each delay's
        /// low byte with the next tick and stops once the ticks run out.
        /// </summary>
        void writeDelayByte(string gifName, List<int> tick)
        {
            if (tick.Count() > 0)
            {
                using (Stream input = new FileStream(gifName, FileMode.Open))
                {
                    int token;
                    while ((token = input.ReadByte()) != -1)
                    {
                        if (tick.Count == 0)
                        {
                            break;
                        }
                        if (token == 0x21)
                        {
                            if ((token = input.ReadByte()) != 0xf9)
                            {
                                continue;
                            }
                            for (byte i = 0; i < 7; i++)
                            {
                                if ((token = input.ReadByte()) == -1)
                                {
                                    break;
                                }
                                if (i == 6 && token != 0x2c)
                                {
                                    break;
                                }
                                if (i == 6 && token == 0x2c)
                                {
                                    // After 2C is read, the stream sits 9 bytes past the 21.
                                    // Stepping back 5 lands on delayLo.
                                    input.Seek(-5, SeekOrigin.Current);
                                    // For example, tick 5 gives 5 / 10.0 * 17 - 0.4 = 8.1, which
                                    // truncates to 8. The high delay byte stays as the encoder
                                    // wrote it.
                                    input.WriteByte((byte)(tick.ElementAt(0) / 10.0 * 17 - 0.4));
                                    tick.RemoveAt(0);
                                    break;
                                }
                            }
                        }
                    }
                }

            }
        }
        /// <summary>
        /// Creates the folder only if it is missing. Existing folders and their files are kept.
        /// </summary>
        void CreateDirectory(string outputCharDirectory)
        {
            if (!Directory.Exists(outputCharDirectory))
            {
                Directory.CreateDirectory(outputCharDirectory);
            }
        }
        void CheckDiscFreeSpace(string disc)
        {
            DriveInfo info = new DriveInfo(disc);
            // Free space is shown in whole MB after integer division, for example 5,368,709,120
            // bytes as "5,120 MB". Under 1 MB, the "#,##" format prints an empty number.
            System.Windows.Forms.MessageBox.Show((info.AvailableFreeSpace / 1024 / 1024).ToString("#,##") + " MB");
        }
    }

}
