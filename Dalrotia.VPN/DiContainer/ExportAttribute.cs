using System;

namespace DiContainer
{
    /// <summary>
    /// Marks a class as the one the container makes for the contract.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ExportAttribute : Attribute
    {
        public ExportAttribute(Type contractType)
        {
            this.ContractType = contractType;
        }

        public Type ContractType { get; }
    }
}
