/*
 * Defines two content formats: plain text and HTML.
 */
namespace Sydaza.ObnoDex.Activity
{
  using Sydaza.ObnoDex.Runtime;

  public enum InfoContentType
  {
    PlainText,
    Html
  }
}
