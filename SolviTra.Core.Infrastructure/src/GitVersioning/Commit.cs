/*
 * Plain value type holding one commit's ID, date text, summary and description.
 */
namespace SolviTra.Core.Infrastructure.GitVersioning
{
    public struct Commit
    {
        public string ID { get; set; }
        public string CommitDate { get; set; }
        public string Summary { get; set; }
        public string Description { get; set; }
    }
}
