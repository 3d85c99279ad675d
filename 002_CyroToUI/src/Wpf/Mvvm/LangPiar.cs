namespace CyroTo.UI.Wpf.Mvvm
{
    /// <summary>
    /// A language choice: Name is the culture name stored in the config ("en", "zh-CN"),
    /// DisplayName the text shown for it.
    /// </summary>
    public class LangPiar
    {
        public string Name { get; set; }

        public string DisplayName { get; set; }
    }
}
