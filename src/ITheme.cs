namespace Synerel.Themes
{
  using System.Windows;

  /// <summary>
  /// A theme that the <see cref="ThemeManager"/> can apply.
  /// </summary>
  public interface ITheme
  {
    /// <summary>
    /// Gets the resources that style the attached targets while this theme is current.
    /// </summary>
    ResourceDictionary Resources { get; }
  }
}
