using System.Collections.Generic;

using AlgoApi;
using AlgoDioBase;
using AlgoDioBase.StdOperations;

namespace AlgoGD25
{
    /// <summary>
    /// A security register region. It reads, programs and checks its pages as the flash region
    /// does, but its first page is at byte address (base << 8), base being the register's page
    /// offset on the part.
    /// </summary>
    public class AlgoGd25SecurityRegister : FlashOperationCrc32
    {
        /// <summary>
        /// Page offsets of the three security registers, 0x1000 bytes apart.
        /// </summary>
        public enum SecurityRegisterBase
        {
            Register1 = 0x10,
            Register2 = 0x20,
            Register3 = 0x30,
        }

        public AlgoGd25SecurityRegister(string name, long numberOfPages, IDictionary<string, string> properties, IAlgoFpgaV04 api,
            StdSpiAlgorithmSettings settings, SQspiCommandParameters readCommand, SQspiCommandParameters programCommand, uint registerBase)
            : base(name, numberOfPages, properties, api, settings, readCommand, programCommand)
        {
            BaseAddress = registerBase << 8;
        }
    }
}
