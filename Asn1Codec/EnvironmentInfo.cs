/*
 * Holds shared static text and byte constants for line endings and separators, the platform
 * newline and a runtime tag, and wraps an ObjectList of strings with index-based access.
 * EnvironmentInfo is static state read by other code, while each ItemListWrapper keeps its own
 * list and its mutators return 0.
 */
using System;
using System.Configuration;
using System.Text;

namespace Asn1Codec
{
    internal class EnvironmentInfo { public static byte[] EmptyBytes = new byte[0];
      public static char[] EmptyChars = new char[0];
      public static string CarriageReturn = "" + "\r";
      public static string LineFeed = "" + "\n";
      public static string Colon = "" + ":";
      /// <summary>
      /// Static initializers run in declaration order, so CrLf must stay below CarriageReturn and
      /// LineFeed. Moved above them, it would combine nulls.
      /// </summary>
      public static string CrLf = EnvironmentInfo.CarriageReturn + EnvironmentInfo.LineFeed;
      public static byte[] CrByte = new byte[]
      {
         13
      };
      public static byte[] LfByte = new byte[]
      {
         10
      };
      public static byte[] SpaceByte = new byte[]
      {
         32
      };
      public static byte[] TabByte = new byte[]
      {
         9
      };
      public static byte[] CrLfBytes = new byte[]
      {
         13,
         10
      };
      public static byte[] DoubleCrLfBytes = new byte[]
      {
         13,
         10,
         13,
         10
      };
      public static string NewLine = EnvironmentInfo.GetNewLine();
      /// <summary>
      /// Must stay below NewLine, the value it converts, for the same ordering reason.
      /// </summary>
      public static byte[] NewLineBytes = TextUtil.kP(EnvironmentInfo.NewLine);
      public static string RuntimeName = EnvironmentInfo.GetRuntimeName();
      public static string GetNewLine()
      {
         return Environment.NewLine;
      }
      public static string GetRuntimeName()
      {
         // With a runtime major version of 4 this yields "DN4".
         return "DN" + Environment.Version.Major;
      }
      public static int GetOsMajorVersion()
      {
         return Environment.OSVersion.Version.Major;
      }

      public EnvironmentInfo()
      {
      }
      /// <summary>
      /// Makes one configuration lookup and discards any exception, so that call never makes
      /// loading this type fail.
      /// </summary>
      static EnvironmentInfo()
      {
         try
         {
            ConfigurationSettings.GetConfig("");
         }
         catch (Exception)
         {
         }
      }
  }
}
namespace Asn1Codec
{
    internal sealed class ItemListWrapper
    { private ObjectList items = new ObjectList();
      public string GetItemText(int index)
      {
         // An index below zero, an index not below what items.Y() returns, or a null entry yields
         // an empty string instead of an exception.
         if (index < 0 || index >= this.items.Y())
         {
            return "";
         }
         if (this.items.F(index) == null)
         {
            return "";
         }
         return this.items.F(index).ToString();
      }
      public int Add(string value)
      {
         this.items.p(value);
         return 0;
      }
      public int RemoveAt(int index)
      {
         this.items.I(index);
         return 0;
      }
      public int Insert(int index, string value)
      {
         this.items.i(value, index);
         return 0;
      }
      public int Count()
      {
         return this.items.Y();
      }
      public void RemoveFirst()
      {
         this.items.I(0);
      }
      public int GetInt(int index)
      {
         int result;
         try
         {
            // Unparseable text, including the empty string given for an out-of-range index, falls
            // to the catch and gives 0. For example, index -1 gives 0.
            result = int.Parse(this.GetItemText(index));
         }
         catch (Exception)
         {
            result = 0;
         }
         return result;
      }
      public int IndexOf(string value)
      {
         return this.items.IndexOf(value);
      }
      public int TryRemoveAt(int index)
      {
         // Unlike RemoveAt, this only touches the list when the index passes the bounds check, and
         // otherwise does nothing.
         if (index >= 0 && index < this.items.Y())
         {
            this.items.t(index);
         }
         return 0;
      }
      public string[] ToArray()
      {
         return (string[])this.items.ToArray(typeof(string));
      }
      public override string ToString()
      {
         // Items "a" and "b" render as "[a,b]", and an empty list renders as "[]".
         StringBuilder stringBuilder = new StringBuilder("[");
         if (this.items.Y() > 0)
         {
            stringBuilder.Append(this.items.F(0).ToString());
            for (int i = 1; i < this.items.Y(); i++)
            {
               stringBuilder.Append(",");
               stringBuilder.Append(this.items.F(i).ToString());
            }
         }
         stringBuilder.Append("]");
         return stringBuilder.ToString();
      }
  } }
