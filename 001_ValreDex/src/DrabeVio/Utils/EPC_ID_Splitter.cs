namespace DrabeVio.Utils
{
    /// <summary>Kept for the page's calls; TagParser already splits EPC, TID and signature.</summary>
    public class EPC_ID_Splitter
    {
    }
}
