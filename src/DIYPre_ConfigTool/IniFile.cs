/*
 * Reads and writes string and integer values in an INI file at a fixed path through the Windows
 * kernel32 private-profile functions. Deletes pass a null value or a null key, which those
 * functions treat as removing the key or the whole section.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace DIYPre_ConfigTool {
  public class IniFile {
    public string path;
    [DllImport("kernel32")]
    private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
    [DllImport("kernel32")]
    private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

    /// <summary>
    /// INIFile Constructor.
    /// </summary>
    public IniFile(string INIPath) {
      path = INIPath;
    }

    public void IniWriteString(string Section, string Key, string Value) {
      WritePrivateProfileString(Section, Key, Value, path);
    }

    public void IniWriteInteger(string Section, string Key, int Value) {
      WritePrivateProfileString(Section, Key, Value.ToString(), path);
    }

    public string IniReadString(string Section, string Key, string defaultValue = "") {
      // Values longer than the 255-character buffer come back truncated.
      StringBuilder temp = new StringBuilder(255);
      GetPrivateProfileString(Section, Key, defaultValue, temp, 255, path);
      return temp.ToString();
    }

    /// <summary>
    /// A missing key yields the default's text, which parses back to the default; non-numeric text
    /// also returns the default.
    /// </summary>
    public int IniReadInteger(string Section, string Key, int defaultValue = -1) {
      StringBuilder temp = new StringBuilder(255);
      GetPrivateProfileString(Section, Key, defaultValue.ToString(), temp, 255, path);
      int value;
      return int.TryParse(temp.ToString(), out value) ? value : defaultValue;
    }

    public void DeleteKey(string Section, string Key) {
      IniWriteString(Section, Key, null);
    }

    public void DeleteSection(string Section) {
      IniWriteString(Section, null, null);
    }

    /// <summary>
    /// A key whose value is empty counts as absent.
    /// </summary>
    public bool KeyExists(string Section, string Key) {
      return IniReadString(Section, Key, "").Length > 0;
    }
  }
}
