namespace WeldeRia.WPF.Stores;

/// <summary>WPF-local currency value type carrying a Display text of its name and symbol alongside its fields</summary>
public class Currency
{
    /// <summary>
    /// Name, Symbol and Code are never null, so Display never shows "null": unset fields read as "
    /// ()".
    /// </summary>
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Symbol { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string Display => $"{Name} ({Symbol})";
}
