/*
 * Builds the search-field look for IMGUI: a texture from generated pixels, a body font and two
 * GUIStyles, all created by Ensure. WarmUp runs once per ObjectDB instance. Its coroutine waits
 * five seconds, then spreads work over frames: it adds glyphs for item and recipe names to dynamic
 * TextMeshPro font assets, fills the body font's texture at several sizes and precompiles storage
 * methods. It then calls GuideOrder and logs the counts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Meldador.Storage
{
 public static class UiSkin
 {
  public static Texture2D Field;
  public static Font BodyFont;
  public static GUIStyle FieldStyle;
  public static GUIStyle Placeholder;

  static readonly Color Parchment = new Color32(0xEC, 0xDE, 0xC0, 0xFF);

  static bool _ready;

  /// <summary>
  /// Copies rows in reverse because LoadRawTextureData starts at the bottom row. With H = 4, source
  /// row 0 becomes row 3, the top of the texture. Px must hold W * H * 4 bytes.
  /// </summary>
  static Texture2D Make(RgbaImage img, bool repeat)
  {
   var t = new Texture2D(img.W, img.H, TextureFormat.RGBA32, false);
   var flip = new byte[img.Px.Length];
   int row = img.W * 4;
   for (int y = 0; y < img.H; y++)
    Buffer.BlockCopy(img.Px, y * row, flip, (img.H - 1 - y) * row, row);
   t.LoadRawTextureData(flip);
   t.Apply(false, false);
   t.wrapMode = repeat ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
   t.filterMode = FilterMode.Bilinear;
   t.hideFlags = HideFlags.HideAndDontSave;
   return t;
  }

  static Font OsFont(string[] names, int size)
  {
   try { return Font.CreateDynamicFontFromOSFont(names, size); }
   catch { return null; }
  }

  /// <summary>
  /// Looks for a loaded font whose name has the bold match first, then the first partial match.
  /// Failing both, it reads sourceFontFile from matching TextMeshPro font assets through
  /// reflection, preferring a bold one. Returns null on any exception.
  /// </summary>
  static Font GameFont()
  {
   try
   {
    Font fallback = null;
    foreach (var f in Resources.FindObjectsOfTypeAll<Font>())
    {
     if (f == null) continue;
     var nm = f.name ?? string.Empty;
     if (nm.IndexOf("AveriaSerifLibre-Bold", StringComparison.OrdinalIgnoreCase) >= 0) return f;
     if (fallback == null && nm.IndexOf("AveriaSerif", StringComparison.OrdinalIgnoreCase) >= 0)
      fallback = f;
    }
    if (fallback != null) return fallback;
    var asset = Type.GetType("TMPro.TMP_FontAsset, Unity.TextMeshPro");
    var src = asset?.GetProperty("sourceFontFile");
    if (src != null)
    {
     foreach (var o in Resources.FindObjectsOfTypeAll(asset))
     {
      if (o == null) continue;
      if ((o.name ?? string.Empty).IndexOf("Averia", StringComparison.OrdinalIgnoreCase) < 0) continue;
      Font font = null;
      try { font = src.GetValue(o, null) as Font; } catch { }
      if (font == null) continue;
      if (font.name.IndexOf("Bold", StringComparison.OrdinalIgnoreCase) >= 0) return font;
      if (fallback == null) fallback = font;
     }
    }
    return fallback;
   }
   catch { return null; }
  }

  static bool HasHangul(Font f)
  {
   // True only if the font has all four characters; any exception counts as false.
   try { return f.HasCharacter('보') && f.HasCharacter('관') && f.HasCharacter('함') && f.HasCharacter('상'); }
   catch { return false; }
  }

  static GUIStyle Text(Font f, int size, Color c, FontStyle fs, TextAnchor anchor)
  {
   var s = new GUIStyle();
   if (f != null) s.font = f;
   s.fontSize = size;
   s.fontStyle = fs;
   s.alignment = anchor;
   s.normal.textColor = c;
   s.wordWrap = false;
   s.clipping = TextClipping.Clip;
   s.richText = false;
   return s;
  }

  public static void Ensure()
  {
   // The Field check rebuilds everything if the texture was destroyed after a previous Ensure.
   if (_ready && Field != null) return;
   _ready = true;

   Field = Make(TexGen.Field(), false);

   // The OS font list is the default, and the game font replaces it only when it passes HasHangul.
   BodyFont = OsFont(new[] { "Malgun Gothic", "맑은 고딕", "Apple SD Gothic Neo", "Gulim", "굴림", "Arial" }, 14);
   var gf = GameFont();
   if (gf != null && HasHangul(gf)) BodyFont = gf;

   FieldStyle = new GUIStyle();
   FieldStyle.font = BodyFont;
   FieldStyle.fontSize = 14;
   FieldStyle.alignment = TextAnchor.MiddleLeft;
   FieldStyle.border = new RectOffset(6, 6, 6, 6);
   FieldStyle.padding = new RectOffset(10, 28, 4, 4);
   FieldStyle.clipping = TextClipping.Clip;
   FieldStyle.normal.background = Field;
   FieldStyle.normal.textColor = Parchment;
   FieldStyle.hover.background = Field;
   FieldStyle.hover.textColor = Parchment;
   FieldStyle.focused.background = Field;
   FieldStyle.focused.textColor = Color.white;

   Placeholder = Text(BodyFont, 14, new Color32(0x82, 0x70, 0x58, 0xFF), FontStyle.Italic, TextAnchor.MiddleLeft);
   Placeholder.padding = new RectOffset(10, 0, 0, 0);
  }
 }

 internal static class WarmUp
 {
  static bool _done;
  static ObjectDB _for;

  public static void Schedule()
  {
   // Runs again only when ObjectDB.instance differs from the recorded one.
   if (_done && _for == ObjectDB.instance) return;
   _done = true;
   _for = ObjectDB.instance;
   try { UiSkin.Ensure(); }
   catch (Exception e) { Plugin.Warn("미리 준비(검색 칸 모양) 실패: " + e.Message); }
   Plugin.PrewarmGui = true;
   try { if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(Run()); }
   catch { }
  }

  static System.Collections.IEnumerator Run()
  {
   float until = Time.realtimeSinceStartup + 5f;
   while (Time.realtimeSinceStartup < until) yield return null;

   var total = System.Diagnostics.Stopwatch.StartNew();
   var sw = new System.Diagnostics.Stopwatch();

   string chars = null;
   List<TMPro.TMP_FontAsset> fonts = null;
   try { chars = CollectChars(); fonts = Fonts(); }
   catch (Exception e) { Plugin.Warn("미리 준비(글자 목록) 실패: " + e.Message); }

   int added = 0;
   if (!string.IsNullOrEmpty(chars) && fonts != null && fonts.Count > 0)
   {
    // Works in chunks of 24 characters, one chunk per frame, so 50 characters take three frames
    // (24, 24, 2). Each font receives only the characters earlier fonts could not add, and
    // static-atlas fonts are skipped.
    for (int i = 0; i < chars.Length; i += 24)
    {
     var part = chars.Substring(i, Math.Min(24, chars.Length - i));
     try
     {
      var left = part;
      for (int f = 0; f < fonts.Count; f++)
      {
       if (string.IsNullOrEmpty(left)) break;
       var fa = fonts[f];
       if (fa == null || fa.atlasPopulationMode == TMPro.AtlasPopulationMode.Static) continue;
       fa.TryAddCharacters(left, out var missing, false);
       left = missing;
      }
      // Counts characters that some font accepted.
      added += part.Length - (left?.Length ?? 0);
     }
     catch { }
     yield return null;
    }
   }

   Font bf = null;
   // Only dynamic fonts can have characters requested into their texture.
   try { bf = UiSkin.BodyFont; if (bf != null && !bf.dynamic) bf = null; }
   catch { bf = null; }
   if (bf != null)
   {
    try { bf.RequestCharactersInTexture(ExtraText, 14, FontStyle.Italic); } catch { }
    for (int sz = 11; sz <= 22; sz++)
    {
     try { bf.RequestCharactersInTexture(ExtraText, sz, FontStyle.Normal); } catch { }
     // Yields after sizes 12, 16 and 20.
     if ((sz & 3) == 0) yield return null;
    }
   }

   var methods = new List<MethodInfo>();
   try
   {
    // PrepareMethod compiles methods ahead of time, so their first call does not stall. This
    // covers the Meldador.Storage namespace plus three named types, but skips abstract, generic
    // and bodyless methods.
    foreach (var t in typeof(WarmUp).Assembly.GetTypes())
    {
     if (t.Namespace != "Meldador.Storage"
      && (t.Namespace != "Meldador.Convenience"
       || t.Name != "BaseArea" && t.Name != "ChestKnowledge" && t.Name != "CraftChests")) continue;
     if (t.IsGenericTypeDefinition || t.IsInterface) continue;
     foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic
       | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
     {
      if (m.IsAbstract || m.ContainsGenericParameters) continue;
      if (m.GetMethodBody() == null) continue;
      methods.Add(m);
     }
    }
   }
   catch { }

   int prepared = 0;
   sw.Reset(); sw.Start();
   for (int i = 0; i < methods.Count; i++)
   {
    try { System.Runtime.CompilerServices.RuntimeHelpers.PrepareMethod(methods[i].MethodHandle); prepared++; } catch { }
    // Yields whenever about 2 ms of precompiling has accumulated in this frame.
    if (sw.ElapsedMilliseconds >= 2)
    { yield return null; sw.Reset(); sw.Start(); }
   }

   yield return null;
   try { GuideOrder.Of("Wood"); } catch { }

   Plugin.LogInfo("[통합 창 미리 준비] 글자 " + added + "개, 코드 " + prepared + "개 (" + total.Elapsed.TotalSeconds.ToString("0.0") + "초에 나눠서)");
  }

  const string ExtraText = "레시피 검색…아이템 검색…0123456789";

  /// <summary>
  /// Gathers each distinct character above the space code from localized recipe-output and item
  /// names plus a fixed string. Returns an empty string without an ObjectDB.
  /// </summary>
  static string CollectChars()
  {
   var db = ObjectDB.instance;
   if (db == null) return string.Empty;
   var set = new HashSet<char>();
   var sb = new StringBuilder();
   Action<string> add = s =>
   {
    if (string.IsNullOrEmpty(s)) return;
    var loc = ContainerAccess.Localize(s);
    if (string.IsNullOrEmpty(loc)) return;
    foreach (var c in loc) if (c > 0x20 && set.Add(c)) sb.Append(c);
   };
   foreach (var r in db.m_recipes)
    if (r != null && r.m_item != null) add(r.m_item.m_itemData.m_shared.m_name);
   foreach (var go in db.m_items)
   {
    var d = go != null ? go.GetComponent<ItemDrop>() : null;
    if (d != null) add(d.m_itemData.m_shared.m_name);
   }
   add("0123456789/×x()+-%.: 미습득 레시피 검색");
   return sb.ToString();
  }

  /// <summary>
  /// Starts from the font of the recipe row prefab's "name" text, or else the recipe-name text. It
  /// walks fallback tables depth first without duplicates, then adds the global TextMeshPro
  /// fallbacks.
  /// </summary>
  static List<TMP_FontAsset> Fonts()
  {
   var list = new List<TMP_FontAsset>();
   var gui = InventoryGui.instance;
   TMP_FontAsset root = null;

   if (gui != null && gui.m_recipeElementPrefab != null)
   {
    var tf = gui.m_recipeElementPrefab.transform.Find("name");
    var txt = tf != null ? tf.GetComponent<TMP_Text>() : null;
    if (txt != null) root = txt.font;
   }
   if (root == null && gui != null && gui.m_recipeName != null) root = gui.m_recipeName.font;

   Action<TMP_FontAsset> walk = null;
   walk = fa =>
   {
    // The check runs before adding, so the list can reach 17 fonts.
    if (fa == null || list.Contains(fa) || list.Count > 16) return;
    list.Add(fa);
    if (fa.fallbackFontAssetTable != null)
     foreach (var sub in fa.fallbackFontAssetTable) walk(sub);
   };
   walk(root);

   try
   {
    if (TMP_Settings.fallbackFontAssets != null)
     foreach (var fa in TMP_Settings.fallbackFontAssets) walk(fa);
   }
   catch { }

   return list;
  }
 }
}
