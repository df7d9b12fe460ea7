/*
 * Read-only view of a capture's status flag and its dataset count.
 */
using DradaLio.Shared.Measurement;

namespace DradaLio.Shared.Interfaces
{
    public interface ICaptureInfo
    {
        bool Status { get;}
        int NumDatasets { get;}
    }


}
