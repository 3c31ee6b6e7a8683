/*
 * Numbers each new instance from a static counter starting at 1, so IDs rise and do not repeat
 * within the process; the ID also serves as the hash code.
 */
namespace SolviTra.Core.Infrastructure;

public class NamedEntity : INamedEntity
{
    private static object Lock { get; set; } = new object();
    private static long LastId { get; set; } = 1;

    public NamedEntity()
    {
        this.GenerateNextId();
    }

    public long EntityID { get; private set; }

    public override int GetHashCode()
    {
        return (int)this.EntityID;
    }


    private void GenerateNextId()
    {
        // The lock keeps two threads from taking the same ID.
        Monitor.Enter(Lock);        
            EntityID = LastId;
        LastId++;
        Monitor.Exit(Lock);
    }          
}
