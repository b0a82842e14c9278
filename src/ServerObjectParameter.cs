/*
 * Settable description of one parameter of a server-side routine, with IsCursor derived from Type.
 */
using System.Data;

namespace RaldaNo.EvtaRia.Core
{
    public class ServerObjectParameter
    {
        public ParameterDirection Direction { get; set; }

        public int Id { get; set; }

        public string Name { get; set; }

        public string Type { get; set; }

        public int Length { get; set; }

        public byte Precision { get; set; }

        public byte Scale { get; set; }

        public bool IsDefaulted { get; set; }

        public bool IsCursor
        {
            get
            {
                // Exact, case-sensitive match on 'REF CURSOR'; a null Type throws.
                return Type.Equals("REF CURSOR");
            }
        }
    }
}
