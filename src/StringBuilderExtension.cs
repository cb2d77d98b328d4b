/*
 * Adds IndexOf(char) to StringBuilder, scanning from index 0 and returning the first match's
 * position or -1.
 */
using System.Text;

public static class StringBuilderExtension
{
    //this 表示扩展方法的参数, sb是实际调用IndexOf(char)的obj:
    public static int IndexOf(this StringBuilder sb, char value)
    {
        for(int index=0; index<sb.Length; index++)
        {
            if (sb[index] == value)
                return  index;
        }
        return -1;
    }
}
