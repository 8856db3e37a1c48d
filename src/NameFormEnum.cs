/*
 * Enumerates form modes; None is -1, so default(NameFormEnum) is Normal, not None.
 */
namespace Scriptorium
{
    enum NameFormEnum
    {
        None = -1,
        Normal = 0,
        GroupBy = 1,
        Add = 2, 
        Change = 3,  
        Delete = 4, 
        All = 5 
    }
}
