namespace WeldeRia.EntityFramework.Common;

/// <summary>One page of a list, with the size of the whole list.</summary>
public class PagedResult<T>
{
    public List<T> Data { get; set; } = [];
    public int TotalItems { get; set; }
    public int TotalPages { get; set; }
}
