/*
 * Distinguishes tables from views among SQL schema objects.
 */
namespace WelneLia.Models
{
    public enum SqlSchemaObjectKind
    {
        Table,
        View
    }
}
