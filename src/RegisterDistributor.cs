using System.Collections.Generic;

namespace Zalnovel.Tools.HCL
{
    /// <summary>
    /// Hands out the machine's registers. A register is written "$%" followed by its index
    /// ("$%0", "$%1", ...); "$%" alone is the state timeout, which is no numbered register.
    /// </summary>
    public class RegisterDistributor
    {
        const string Prefix = "$%";

        readonly Dictionary<string, string> FAssigned = new Dictionary<string, string>();

        /// <summary>
        /// Registers are handed out from index first upwards: 1 when assembly is generated
        /// (register 0 stays free), 0 otherwise.
        /// </summary>
        public RegisterDistributor(int first)
        {
            MaxUsedRegister = first;
        }

        /// <summary>
        /// How many globals may live in registers.
        /// </summary>
        public int MaxAvailable { get { return 24; } }

        /// <summary>
        /// The index of the next free register, that is one past the highest assigned.
        /// </summary>
        public int MaxUsedRegister { get; private set; }

        /// <summary>
        /// Gives the variable the next free register; a variable that has one keeps it.
        /// </summary>
        public string Assign(string name)
        {
            string register;
            if (!FAssigned.TryGetValue(name, out register))
            {
                register = GetRegister(MaxUsedRegister++);
                FAssigned.Add(name, register);
            }
            return register;
        }

        /// <summary>
        /// Adds each assigned variable and its register to the map.
        /// </summary>
        public void Export(Dictionary<string, string> variables)
        {
            foreach (KeyValuePair<string, string> pair in FAssigned)
                variables[pair.Key] = pair.Value;
        }

        public string GetRegister(int index)
        {
            return Prefix + index;
        }

        /// <summary>
        /// The index of a register name, or -1 when the value is no numbered register.
        /// </summary>
        public int GetRegisterIndex(string name)
        {
            return ParseIndex(name);
        }

        internal static int ParseIndex(string name)
        {
            int index;
            if (name == null || !name.StartsWith(Prefix) || name.Length == Prefix.Length) return -1;
            string digits = name.Substring(Prefix.Length);
            foreach (char c in digits) if (c < '0' || c > '9') return -1;
            return int.TryParse(digits, out index) ? index : -1;
        }
    }
}
