/*
 * Contracts for table filters and sorts: a filter tests one item's Context and keeps a settable
 * Selected state, while a sort takes a list of strings and returns a list.
 */
using System.Collections.Generic;
using Lib.Engine.GameData;

public interface ITableFilter
{
  string Identifier { get; }
  string DisplayName { get; }
  string FilterImage { get; }
  bool DefaultSelectedState { get; }
  bool ShowCustomFilter { get; }
  bool Selected { get; set; }
  bool CustomCheck { get; }
  bool Filter( Context itemContext );
}

public interface ITableSort
{
  string Identifier { get; }
  string DisplayName { get; }
  bool DefaultSelectedState { get; }
  List<string> Sort( List<string> list );
}
