/*
 * Declares shared enums and two delegate types that each take one string.
 */
namespace BE
{
    public enum ScrollDirection { Vertical, Horizonal };

    public enum Status { success, faild, unknow };

    public delegate void Recieved(string pack);

    public delegate void Sended(string pack);
}
