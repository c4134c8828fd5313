namespace WeldeRia.EntityFramework.Common;

/// <summary>Which page of a list to read: <see cref="PageNumber"/> counts from 1.</summary>
public class PaginationInfo
{
    public PaginationInfo(int pageSize, int pageNumber)
    {
        PageSize = pageSize;
        PageNumber = pageNumber;
    }

    public int PageSize { get; }
    public int PageNumber { get; }
}
