/*
 * Plain holder pairing a gene id with its description and sequence.
 */
using MySql.Data.MySqlClient;

namespace ProSightPC.Shared.Retriever
{
  public class GeneSequenceInformation
  {
    public int GeneId { get; set; }

    public string Description { get; set; }

    public string Sequence { get; set; }
  }
}
