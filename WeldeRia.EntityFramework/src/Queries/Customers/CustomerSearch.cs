using System.Linq;
using Microsoft.EntityFrameworkCore;

namespace WeldeRia.EntityFramework.Queries.Customers
{
    public static class CustomerSearch
    {
        //-----------------------------------------
        // Customers whose name contains the term, matched with an escaped SQL
        // LIKE pattern so typed wildcards match literally, plus a
        // punctuation-insensitive phone search when the term is a phone number.
        //---------------------------------------------
        public static IQueryable<Domain.Models.Customer> WhereNameOrPhoneContains(
            this IQueryable<Domain.Models.Customer> customers, string term)
        {
            // Escaping runs before the percent signs are added, so only the outer two act as
            // wildcards; "50%_a" becomes "%50\%\_a%".
            string namePattern = "%" + EscapeLikePattern(term) + "%";
            if (!Domain.Customers.CustomerContact.IsPhoneSearch(term, out string phoneKey))
                return customers.Where(customer => EF.Functions.Like(customer.CustomerName, namePattern, @"\"));

            // The stored phone has spaces, dashes and parentheses removed inside the query before
            // matching, so "(555) 12-34" matches a key of "5551234"; null phones are excluded
            // first.
            return customers.Where(customer => EF.Functions.Like(customer.CustomerName, namePattern, @"\")
                || (customer.Phone != null && customer.Phone
                    .Replace(" ", "").Replace("-", "").Replace("(", "").Replace(")", "").Contains(phoneKey)));
        }

        //-----------------------------------------
        // Escapes the SQL LIKE wildcards so a typed '%', '_' or '\' matches
        // literally.
        //---------------------------------------------
        public static string EscapeLikePattern(string value)
        {
            // The backslash must be doubled first, or the backslashes added for '%' and '_' would
            // themselves be escaped again.
            return value
                .Replace(@"\", @"\\")
                .Replace("%", @"\%")
                .Replace("_", @"\_");
        }

        //-----------------------------------------
        // Narrows a customers query down to the columns a suggestion list needs:
        // id, name, phone and balance.
        //---------------------------------------------
        public static IQueryable<Domain.Models.Customer> AsSuggestions(
            this IQueryable<Domain.Models.Customer> customers)
        {
            // Projecting into new, untracked Customer objects leaves every other property at its
            // default, so these results must not be saved back or read for other fields.
            return customers.Select(customer => new Domain.Models.Customer
            {
                Id = customer.Id,
                CustomerName = customer.CustomerName,
                Phone = customer.Phone,
                Balance = customer.Balance
            });
        }
    }
}
