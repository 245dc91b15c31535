/*
 * Base for statements that hold an ordered list of child statements. Children are added only
 * through Add, and Statements gives a read-only view of that same list.
 */
using System.Collections.Generic;

namespace Sydaza.ObnoDex.Runtime.CollectData
{
  /// <summary>Инструкция с вложенными инструкциями.</summary>
  public abstract class CompoundStatement : Statement
  {
    private readonly List<Statement> FStatements = new List<Statement>();

    public IList<Statement> Statements
    {
      get { return FStatements.AsReadOnly(); }
    }

    public void Add(Statement statement)
    {
      FStatements.Add(statement);
    }
  }
}
