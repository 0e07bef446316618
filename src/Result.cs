/*
 * Stores the measurements and settings from comparing two audio files: per-channel sample arrays,
 * phase curves, spectra and many scalar metrics. It is saved to and loaded from a ".dwr" file
 * beside a given path, or to and from an XML string, through SerializeObj. Each double array sits
 * in an ArrayDouble wrapper, which XML serialization writes as one base64 CDATA element. SaveXML
 * leaves out L1 and L2, and ShortName builds a short label from the two file paths.
 */
using System;
using System.ComponentModel.Design.Serialization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using NLog;
using NLog.Fluent;

namespace Wave {
  [Serializable()]
  public class Result {
    /// <summary>
    /// Three volume slots; the multipliers start at 1, so they leave volume unchanged until set.
    /// </summary>
    public int[] volume { get; set; } = new int[3];
    public double[] volMultiplier { get; set; } = new double[3] { 1, 1, 1 };

    /// <summary>
    /// These wrapper fields are what gets serialized; the XmlIgnore'd double[] properties below
    /// read and write through them.
    /// </summary>
    public ArrayDouble _L1;
    public ArrayDouble _L2;
    public ArrayDouble _R1;
    public ArrayDouble _R2;
    public ArrayDouble _phase_before;
    public ArrayDouble _phase_after;
    public int file1LR;
    public int file2LR;

    [XmlIgnore] public double[] L1 {
      // Returns null when no wrapper exists, but a wrapper holding a null array also yields null.
      get => _L1?.Arr;
      // Every set builds a new wrapper, even for null, so the field itself never returns to null
      // through this setter.
      set => _L1 = new ArrayDouble(value);
    }
    [XmlIgnore] public double[] L2 {
      get => _L2?.Arr;
      set => _L2 = new ArrayDouble(value);
    }

    [XmlIgnore] public double[] R1 {
      get => _R1?.Arr;
      set => _R1 = new ArrayDouble(value);
    }
    [XmlIgnore] public double[] R2 {
      get => _R2?.Arr;
      set => _R2 = new ArrayDouble(value);
    }
    [XmlIgnore] public double[] phase_before {
      get => _phase_before?.Arr;
      set => _phase_before = new ArrayDouble(value);
    }
    [XmlIgnore] public double[] phase_after {
      get => _phase_after?.Arr;
      set => _phase_after = new ArrayDouble(value);
    }

    public double offset { get; set; }
    public double drift { get; set; }
    public double gain { get; set; }
    public double dc { get; set; }
    public string file1 { get; set; }
    public string file2 { get; set; }
    public int bits1 { get; set; }
    public int bits2 { get; set; }
    public bool bProcessed { get; set; } = false;
    public string fileOut { get; set; }
    public bool bPhaseInvert { get; set; } = false;
    public double offset1F { get; set; }
    public double offset1E { get; set; }
    public double offset2F { get; set; }
    public double offset2E { get; set; }
    public int freq { get; set; }
    public double spectrogram_av { get; set; }
    public double cepstrogram_av { get; set; }
    public double spectrogram_mxv { get; set; }
    public double cepstrogram_mxv { get; set; }
    public double notchFreq { get; set; }
    /// <summary>
    /// Notch defaults are Q = 10 and a gain of -200 dB.
    /// </summary>
    public double notchQ { get; set; } = 10;
    public double notchDB { get; set; } = -200;
    public int filter1Type { get; set; }
    public int filter2Type { get; set; }
    public int bandWidth1 { get; set; }
    public int bandWidth2 { get; set; }
    public int channels1 { get; set; }
    public int channels2 { get; set; }
    public double bitsPerfect { get; set; }
    public double dbA { get; set; }
    public double dbNA { get; set; }
    public double db { get; set; }
    public double dbN { get; set; }
    public int trimFront { get; set; }
    public int trimEnd { get; set; }
    /// <summary>
    /// Spectra start as wrappers whose Arr is null, and those serialize as an absent CDATA value.
    /// </summary>
    public ArrayDouble file1_spectrumOriginal { get; set; } = new ArrayDouble();
    public ArrayDouble file2_spectrumOriginal { get; set; } = new ArrayDouble();
    public ArrayDouble file1_spectrumMatched { get; set; } = new ArrayDouble();
    public ArrayDouble file2_spectrumMatched { get; set; } = new ArrayDouble();
    public ArrayDouble file1_spectrumDelta { get; set; } = new ArrayDouble();
    public ArrayDouble file1_deltaSpectrum { get; set; } = new ArrayDouble();
    public double[] phaseFitPolynomial { get; set; }
    public int phaseLastFrequency { get; set; }
    public int spectrum_fft_size { get; set; }
    public double dbDFMetric { get; set; }
    public double dbPKMetric { get; set; }
    public double bitsLinearity { get; set; }
    public double jitter { get; set; }
    public double phase10k { get; set; }
    public double dbRMS { get; set; }
    public double dbRMSA { get; set; }

    public bool Save(string file) {
      try {
        // Only the extension is replaced: "C:\\data\\run.wav" becomes "C:\\data\\run.dwr".
        string f = Path.Combine(Path.GetDirectoryName(file), Path.GetFileNameWithoutExtension(file)) + ".dwr";
        SerializeObj.SerializeObject(this, f);
      }
      catch (Exception e) {
        // Any exception is shown to the user and reported as false instead of being thrown.
        WaveForm.Show("Error saving file:\r\n {0}".Fmt(e.ToString()));
        return false;
      }
      return true;
    }
    public static Result Load(string file) {
      try {
        string f = Path.Combine(Path.GetDirectoryName(file), Path.GetFileNameWithoutExtension(file)) + ".dwr";
        return SerializeObj.DeSerializeObject<Result>(f);
      }
      catch (Exception e) {
        // The error is shown only when the path passed in exists; otherwise null comes back
        // silently.
        if (File.Exists(file)) {
          WaveForm.Show("Error loading file:\r\n {0}".Fmt(e.ToString()),WaveForm.AppName);
        }
      }
      return null;
    }
    public static Result LoadXML(string xml) {
      try {
        return SerializeObj.DeSerializeObjectXML<Result>(xml);
      }
      catch (Exception e) {
        WaveForm.Show("Error loading file:\r\n {0}".Fmt(e.ToString()), WaveForm.AppName);
      }
      return null;
    }
    /// <summary>
    /// Returns the XML text, or an empty string if serialization fails.
    /// </summary>
    public string SaveXML() {

      string ret = "";

      var arrL1 = L1;
      var arrL2 = L2;

      // Clearing the two largest channel arrays keeps them out of the XML. The finally block puts
      // them back even when serialization throws, though as new wrappers around the same arrays.
      L1 = L2 = null;

      try {
        SerializeObj.SerializeObjectXML(this, ref ret);
      }
      catch (Exception) {
        return "";
      }
      finally {
        L1 = arrL1;
        L2 = arrL2;
      }

      return ret;
    }
    private const int MAX_WIDTH = 20;
    /// <summary>
    /// Keeps the final backslash segment and as many leading characters as fit in MAX_WIDTH, with
    /// "\\..." inserted between them. For "C:\\music\\long folder name\\track.wav", the end part is
    /// 10 characters, so the front gets 20 - 14 = 6 characters: "C:\\mus\\...\\track.wav". A string
    /// without a backslash comes back unchanged.
    /// </summary>
    private string shortPath(string s) {
      int last = s.LastIndexOf('\\');
      if (last < 0) return s;
      string end = s.Substring(last,s.Length-last);
      string ellipsis = "\\...";
      int frontLength = Math.Max(0, Math.Min(last, MAX_WIDTH - (end.Length + ellipsis.Length)));
      string front = s.Substring(0, frontLength);
      return front + ellipsis + end;
    }
    public string ShortName() {
      return shortPath(file1) + " | " + shortPath(file2);
    }
  }

  [Serializable()]
  public class ArrayDouble {
    /// <summary>
    /// XML serialization needs this public parameterless constructor.
    /// </summary>
    public ArrayDouble() { Arr = null; }
    public ArrayDouble(double[] arr) { Arr = arr; }

    [XmlIgnore] public double[] Arr { get; set; }

    [XmlElement("Arr")]
    public System.Xml.XmlCDataSection CDATA {
      get {
        if (Arr == null) return null;
        // Copies the doubles' raw bytes, 8 per value.
        var buff = new byte[Arr.Length * sizeof(double)];
        Buffer.BlockCopy(Arr, 0, buff, 0, buff.Length);
        // Base64 takes 4 characters for each 3 bytes, rounded up: two doubles are 16 bytes, which
        // gives 24 characters.
        long paddedLength = (long)(Math.Ceiling(buff.Length / 3.0) * 4);
        if (paddedLength % 4 != 0) { paddedLength += 4 - paddedLength % 4; }
        var buf = new char[paddedLength];
        Convert.ToBase64CharArray(buff, 0, buff.Length, buf, 0);
        // The document exists only to create the CDATA node.
        System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
        return doc.CreateCDataSection(new string(buf));
      }
      set {
        // Reverses the getter: it decodes the base64 text, then reinterprets the bytes as doubles.
        var buff = Convert.FromBase64CharArray(value.Value.ToCharArray(), 0, value.Value.Length);
        var doubleArray = new double[buff.Length / sizeof(double)];
        Buffer.BlockCopy(buff, 0, doubleArray, 0, buff.Length);
        // An empty decode sets Arr to null, so an empty array read back in comes out as null.
        if (doubleArray == null || doubleArray.Length == 0) {
          Arr = null;
          return;
        }
        Arr = doubleArray;
      }
    }


  }
}
