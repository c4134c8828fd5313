/*
 * Holds an optional product id plus an optional start and end date.
 */
namespace WeldeRia.EntityFramework.Queries.ProductKardex
{
    public class MovementFilter
    {
        public int? ProductId { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
    }
}
