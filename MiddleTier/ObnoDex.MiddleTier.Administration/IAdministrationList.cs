/*
 * Contract for a collection of administration items, covering lookup by id or by property value,
 * item creation, counting, and a settable modified flag.
 */
using System;
using System.Collections.Generic;

namespace ObnoDex.MiddleTier.Administration
{
    public interface IAdministrationList
    {
        Boolean HasItems { get; }
        IEnumerable<AdministrationItem> Items { get; }
        AdministrationItem Find(String propertyName, String propertyValue);
        AdministrationItem CreateItem();
        AdministrationItem this[Int32 id] { get; }
        Boolean Modified { get; set; }
        Int32 Count { get; }
    }
}
