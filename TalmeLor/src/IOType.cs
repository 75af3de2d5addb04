/*
 * The direction of traffic in an IOReport event: Input is received and Output is sent.
 */
namespace TalmeLor
{
    public enum IOType
    {
        Input,
        Output
    }
}
