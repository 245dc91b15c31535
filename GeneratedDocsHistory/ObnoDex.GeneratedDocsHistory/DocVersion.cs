/*
 * One generation-history entry returned by GeneratedDoc.GetHistory.
 */
using System;
namespace ObnoDex.GeneratedDocsHistory {
  public struct DocVersion {
    public DateTime Date;
    public string User;
    public string Id;
  }
}
