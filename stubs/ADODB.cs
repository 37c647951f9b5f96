// Stand-in for Microsoft ActiveX Data Objects (the ADODB COM library): the members CollectConfig calls.
// A connection goes through System.Data.Odbc, as ADO's MSDASQL provider reaches an ODBC driver;
// a recordset is static and client-side: the whole result is read when it opens.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Odbc;

namespace ADODB
{
  public enum CursorLocationEnum { adUseClient = 3 }
  public enum CursorTypeEnum { adOpenUnspecified = -1, adOpenStatic = 3 }
  public enum LockTypeEnum { adLockUnspecified = -1, adLockReadOnly = 1, adLockOptimistic = 3 }
  public enum DataTypeEnum { adVarWChar = 202 }
  public enum FieldAttributeEnum { adFldUnspecified = -1 }

  public class Connection
  {
    internal OdbcConnection odbc;
    public string ConnectionString { get; set; }
    public int State { get { return odbc == null ? 0 : 1; } }

    public void Open()
    {
      var csb = new OdbcConnectionStringBuilder(ConnectionString);
      csb.Remove("Provider");
      var c = new OdbcConnection(csb.ConnectionString);
      c.Open();
      odbc = c;
    }

    public void Close()
    {
      odbc.Close();
      odbc = null;
    }
  }

  public class Recordset
  {
    internal readonly List<object[]> rows = new List<object[]>();
    internal int position;
    public CursorLocationEnum CursorLocation { get; set; }
    public LockTypeEnum LockType { get; set; }
    public object ActiveConnection { get; set; }
    public int State { get; private set; }
    public Fields Fields { get; private set; }
    public bool EOF { get { return position >= rows.Count; } }

    public Recordset()
    {
      Fields = new Fields(this);
    }

    /// <summary>
    /// Unlike ADO, which opens its own connection when activeConnection is a connection string,
    /// this stub runs the query only for a Connection object. Any other value leaves the recordset
    /// open and empty. The cursor type, lock type and options are ignored.
    /// </summary>
    public void Open(object source, object activeConnection, CursorTypeEnum cursorType, LockTypeEnum lockType, int options)
    {
      var con = activeConnection as Connection;
      if (con != null)
      {
        ActiveConnection = con;
        using (var cmd = new OdbcCommand((string)source, con.odbc))
        using (var reader = cmd.ExecuteReader())
        {
          for (int i = 0; i < reader.FieldCount; i++)
            Fields.Append(reader.GetName(i), DataTypeEnum.adVarWChar, 0, FieldAttributeEnum.adFldUnspecified, null);
          while (reader.Read())
          {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
          }
        }
      }
      position = 0;
      State = 1;
    }

    public void AddNew(object fieldList, object values)
    {
      var row = new object[Fields.names.Count];
      row[Fields.IndexOf(fieldList)] = values;
      rows.Add(row);
      position = rows.Count - 1;
    }

    public void MoveNext()
    {
      if (EOF)
        throw new InvalidOperationException("The recordset is at its end: there is no next record.");
      position++;
    }

    public void Close()
    {
      State = 0;
    }
  }

  public class Fields : IEnumerable
  {
    internal readonly List<string> names = new List<string>();
    readonly Recordset recordset;

    internal Fields(Recordset recordset)
    {
      this.recordset = recordset;
    }

    public Field this[object index] { get { return new Field(recordset, IndexOf(index)); } }

    /// <summary>
    /// Only the name is kept; the type, size, attributes and value that ADO would store are
    /// ignored.
    /// </summary>
    public void Append(string name, DataTypeEnum type, int definedSize, FieldAttributeEnum attrib, object fieldValue)
    {
      names.Add(name);
    }

    internal int IndexOf(object index)
    {
      int i = index is int ? (int)index : names.FindIndex(n => string.Equals(n, index as string, StringComparison.OrdinalIgnoreCase));
      if (i < 0 || i >= names.Count)
        throw new IndexOutOfRangeException(string.Format("The recordset has no field {0}.", index));
      return i;
    }

    public IEnumerator GetEnumerator()
    {
      for (int i = 0; i < names.Count; i++)
        yield return new Field(recordset, i);
    }
  }

  public class Field
  {
    readonly Recordset recordset;
    readonly int index;

    internal Field(Recordset recordset, int index)
    {
      this.recordset = recordset;
      this.index = index;
    }

    public string Name { get { return recordset.Fields.names[index]; } }

    public object Value
    {
      get
      {
        if (recordset.EOF)
          throw new InvalidOperationException("The recordset is at its end: there is no current record.");
        return recordset.rows[recordset.position][index];
      }
    }
  }
}
