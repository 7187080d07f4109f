/*
 * Declares an empty public class, LocalDataStore, with no members.
 */
namespace Telreria
{
    public class LocalDataStore 
    {
    }

}
