/*
 * Holds a fixed list of companies behind a read-only wrapper; the IDs 0, 3 and 5 differ from their
 * list positions.
 */
namespace Eureka.Models;

public class Company
{
    public Company(int id, string name)
    {
        ID = id;
        Name = name;
    }

    public int ID { get; private set; }
    public string Name { get; private set; }

    public static IReadOnlyList<Company> AllCompanies = new List<Company>()
    {
        new (0, "Contoso Press"),
        new (3, "Fabrikam Publishing | Northwind Imprint"),
        new (5, "University Bookstore | Other")
    }.AsReadOnly();
}
