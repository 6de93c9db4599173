/*
 * Splits a header parameter string into name/value objects, then merges numbered continuation
 * segments and percent-decodes values whose names end in "*". ParseParameters scans the text with
 * a two-state loop, makes a joining pass over the list, then runs a decode pass. Parse fixes the
 * separator to ';'. HasParameter and FindValue return on the first name accepted by MatchesName.
 */
using System;
namespace Asn1Codec
{
internal sealed class HeaderParameter
{
private string name = "";
private string value = "";
private string charset;
private string language;
private bool isEncoded = false;
public HeaderParameter(string a, string b)
{
name = a;
value = b;
}
public void SetName(string a)
{
name = a;
}
public string GetName()
{
return name;
}
public void SetValue(string a)
{
value = a;
}
public string GetValue()
{
return value;
}
public bool MatchesName(string a)
{
return TextUtil.W(a, name);
}
public override string ToString()
{
return name + "=\"" + value + "\"";
}
private void Decode()
{
if (!isEncoded)
return;
value = PercentDecode(value, charset, language);
}
/// <summary>
/// Returns a[b..f), optionally stripping surrounding whitespace (g) and then one leading and one
/// trailing quote (i); for example, ` "x" ` with both flags gives x.
/// </summary>
private static string TrimValue(char[] a, int b, int f, bool g, bool i)
{
bool j = !g;
if (!j)
{
while (b < a.Length && char.IsWhiteSpace(a[b]))
{
b++;
}
while (f > b && char.IsWhiteSpace(a[f - 1]))
{
f--;
}
}
j = !i;
if (!j)
{
if (b < f && a[b] =='"')
b++;
if (b < f && a[f - 1] =='"')
f--;
}
return new string(a, b, f - b);
}
public static ObjectList Parse(string a)
{
return ParseParameters(a, ';');
}
private static string PercentDecode(string a, string b, string f)
{
byte[] g = TextUtil.kH(a);
ByteBuffer i = new ByteBuffer();
i.o(b);
int j = 0;
// Each '%' is replaced by the byte parsed from the two characters after it, so "a%41" yields the
// bytes of "a" followed by 0x41.
while (j < g.Length)
{
byte m = g[j++];
bool n = !(m == (byte)('%'));
if (!n)
{
m = MultiFormatCodec.HexByte(g, j);
j += 2;
}
i.k((byte)(m));
}
return i.G();
}
public static ObjectList ParseParameters(string a, char b)
{
ObjectList f = new ObjectList();
int g = 0;
int i = 0;
int j = 0;
string m = "";
string n = "";
bool q = false;
char[] r = new char[0];
char t;
if (!(a == null || !(a.Length > 0)))
{
r = a.ToCharArray();
}
i = j = 0;
while (j < r.Length)
{
t = r[j];
// State 0 collects a name up to '='; state 1 collects a value up to separator b. Quotes toggle q
// so separators inside them are kept: `a=1; b="x;y"` gives (a,1) and (b,x;y).
switch (g)
{
case 0:
{
if (t == ';')
{
i = j + 1;
}
else
{
if (t == '=')
{
m = TrimValue(r, i, j, true, false);
i = j + 1;
g = 1;
}
}
break;
}
case 1:
{
if (t == '\"')
{
q = !q;
}
else
{
if (t == b && !q)
{
n = TrimValue(r, i, j, true, true);
f.p(new HeaderParameter(m, n));
i = j + 1;
g = 0;
}
}
break;
}
}
j++;
}
// A value with no trailing separator is still stored, but a name with no '=' is dropped.
if (g == 1)
{
n = TrimValue(r, i, j, true, true);
f.p(new HeaderParameter(m, n));
}
string u = "";
string w = "";
string aa = "";
HeaderParameter ab = null;
int ac = 0;
while (ac < f.Y())// Join continuation segments:
{
HeaderParameter ad = (HeaderParameter)f.F(ac);
m = ad.GetName();
n = ad.GetValue();
int ae = m.IndexOf("*0", System.StringComparison.Ordinal);
if (ae > 0)
{
u = TextUtil.l(m, 0, ae + 1);
ab = ad;
ad.SetName(TextUtil.l(m, 0, ae));
}
if (m.EndsWith("*", System.StringComparison.Ordinal))
{
if (ae < 0)
{
ad.SetName(TextUtil.l(m, 0, m.Length - 1));
}
int af = n.IndexOf('\'', 0);
int ag = n.IndexOf('\'', af + 1);
// For "utf-8'en'abc" this gives charset utf-8, language en and value abc.
if (af > 0 && ag > af)
{
w = TextUtil.l(n, 0, af);
aa = TextUtil.l(n, af + 1, ag);
n = TextUtil.X(n, ag + 1);
ad.charset = w;
ad.language = aa;
}
ad.isEncoded = true;
ad.SetValue(n);
}
// For title*0*=a and title*1*=b, the second value is appended to the first, which is renamed
// title.
if ((ab != null) && (ae < 0))
{
if (m.StartsWith(u, System.StringComparison.Ordinal))
{
ab.SetValue(ab.GetValue() + n);
f.t(ac);
}
else
{
ab = null;
u = "";
}
// Steps back so the index is checked again, either because an item was removed or because ab was
// just cleared.
ac--;
}
ac++;
}
ac = 0;
while (ac < f.Y())// Decode any necessary segments now:
{
HeaderParameter ad = (HeaderParameter)f.F(ac);
if (ad.isEncoded)
ad.Decode();
ac++;
}
return f;
}
public static bool HasParameter(ObjectList a, string b)
{
int f = 0;
while (f < a.Y())
{
HeaderParameter g = (HeaderParameter)a.F(f);
if (g.MatchesName(b))
{
return true;
}
f++;
}
return false;
}
public static string FindValue(ObjectList a, string b)
{
int f = 0;
while (f < a.Y())
{
HeaderParameter g = (HeaderParameter)a.F(f);
if (g.MatchesName(b))
{
return g.GetValue();
}
f++;
}
return "";
}
}
}
