/*
 * Elements accept a visitor, which receives named entities through VisitEnter and VisitExit.
 */
namespace SolviTra.Core.Infrastructure.Visitors
{
    public interface IVisitorElement<T> where T : INamedEntity
    {
        void Accept(IVisitor<T> visitor);
    }

    public interface IVisitor<T> where T : INamedEntity
    {
        void VisitEnter(T namedEntity);
        void VisitExit(T namedEntity);
    }
}
