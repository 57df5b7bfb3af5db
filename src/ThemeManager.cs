namespace Synerel.Themes
{
  using System;
  using System.IO;
  using System.Reflection;
  using System.Windows;
  using System.Collections.Generic;
  using System.Linq;

  /// <summary>
  /// Allows managing of themes.
  /// </summary>
  public class ThemeManager : IDisposable
  {
    /// <summary>
    /// Gets or sets the current theme.
    /// </summary>
    public ITheme CurrentTheme
    {
      get { return this.currentTheme; }
      set
      {
        if (value == null)
        {
          // Clearing removes the theme styles from every target, but the targets stay attached.
          this.resources.MergedDictionaries.Clear();
          this.currentTheme = value;
          return;
        }
        var resources = value.Resources;
        if (resources != null)
        {
          // Every attached target merges this one dictionary, so swapping its single entry
          // restyles all targets at once.
          this.resources.MergedDictionaries.Clear();
          this.resources.MergedDictionaries.Add(resources);
          this.currentTheme = value;
          return;
        }
        // A theme without resources is rejected; the current theme and styles stay as they were.
        throw new InvalidOperationException();
      }
    }

    /// <summary>
    /// Gets a list of themes on the disk.
    /// </summary>
    public IList<ITheme> Themes
    {
      // LoadThemes must run first; until then themes is null. Callers get a copy.
      get { return new List<ITheme>(this.themes); }
    }

    /// <summary>
    /// The current theme.
    /// </summary>
    private ITheme currentTheme;

    /// <summary>
    /// Themes on the disk.
    /// </summary>
    private ITheme[] themes;

    /// <summary>
    /// Stores the generated style of the current design.
    /// </summary>
    public ResourceDictionary resources = new ResourceDictionary();

    /// <summary>
    /// Attached resource dictionaries.
    /// </summary>
    private HashSet<ResourceDictionary> targets = new HashSet<ResourceDictionary>();

    /// <summary>
    /// Initializes a new instance of the <see cref="ThemeManager"/> class.
    /// </summary>
    public ThemeManager()
    {
    }

    /// <summary>
    /// Attaches the specified target to the current theme object.
    /// </summary>
    /// <param name="target">The target.</param>
    public void Attach(ResourceDictionary target)
    {
      target.MergedDictionaries.Add(this.resources);
      this.targets.Add(target);
    }

    /// <summary>
    /// Detaches the specified target.
    /// </summary>
    /// <param name="target">The target.</param>
    public void Detach(ResourceDictionary target)
    {
      target.MergedDictionaries.Remove(this.resources);
      this.targets.Remove(target);
    }

    /// <summary>
    /// Loads the themes from the specified directory.
    /// </summary>
    /// <param name="dir">The dir.</param>
    public void LoadThemes(string dir)
    {
      // GetThemes is lazy, so this builds each theme once; every call creates new instances.
      this.themes = ThemeManager.GetThemes(dir).ToArray();
    }

    /// <summary>
    /// Returns all themes inside the specified directory.
    /// </summary>
    /// <param name="dir">The directory.</param>
    /// <returns></returns>
    public static IEnumerable<ITheme> GetThemes(string dir)
    {
      foreach (var asm in ThemeManager.GetAssemblies(dir))
        foreach (var type in ThemeManager.GetThemeTypes(asm))
          yield return (ITheme)Activator.CreateInstance(type);
    }

    /// <summary>
    /// Returns the executing assembly and all assemblies within the specified directory.
    /// </summary>
    /// <param name="dir">The dir.</param>
    /// <returns></returns>
    static IEnumerable<Assembly> GetAssemblies(string dir)
    {
      var asm = Assembly.GetExecutingAssembly();
      // Themes built into the executing assembly come before plug-in themes.
      yield return asm;

      string[] files = null;
      try
      {
        // Any failure to list the folder, such as a missing or null path, leaves only the
        // executing assembly.
        files = Directory.GetFiles(dir, "*.dll");
      }
      catch
      {
      }
      if (files == null)
        yield break;

      foreach (var file in files)
      {
        try
        {
          asm = Assembly.LoadFile(file);
        }
        catch (FileLoadException)
        {
          // Files that cannot be loaded as assemblies are skipped; other exceptions propagate.
          continue;
        }
        catch (BadImageFormatException)
        {
          continue;
        }
        yield return asm;
      }
    }

    /// <summary>
    /// Returns all themes inside the specified assembly.
    /// </summary>
    /// <param name="asm">The asm.</param>
    /// <returns></returns>
    static IEnumerable<Type> GetThemeTypes(Assembly asm)
    {
      Type[] types;
      try
      {
        types = asm.GetTypes();
      }
      catch (ReflectionTypeLoadException tex)
      {
        // If only some types load, keep the ones that did instead of skipping the whole assembly.
        types = tex.Types;
      }
      // ReflectionTypeLoadException leaves null entries for types that failed to load, so nulls
      // are skipped. A matching type must also have a public parameterless constructor, or
      // Activator.CreateInstance in GetThemes throws.
      foreach (var type in types)
        if ((type != null) && type.IsPublic && type.IsClass && !type.IsAbstract && Array.IndexOf(type.GetInterfaces(), typeof(ITheme)) >= 0)
          yield return type;
    }

    /// <summary>
    /// Releases unmanaged and - optionally - managed resources
    /// </summary>
    public void Dispose()
    {
      try
      {
        this.Dispose(true);
      }
      finally
      {
        // This runs even if an override of Dispose throws. The finalizer does not detach.
        foreach (var target in targets)
          target.MergedDictionaries.Remove(this.resources);
        System.GC.SuppressFinalize(this);
      }
    }

    /// <summary>
    /// For dispose pattern. If <i>true</i> then this object is disposing, 
    /// <i>false</i> if it gets finalized.
    /// </summary>
    /// <param name="disposing"></param>
    protected virtual void Dispose(bool disposing)
    {
    }

    /// <summary>
    /// Finalizes an instance of the <see cref="ThemeManager"/> class.
    /// </summary>
    ~ThemeManager()
    {
      this.Dispose(false);
    }
  }
}
