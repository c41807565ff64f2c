using System;
using System.CodeDom.Compiler;

namespace DalneTro
{
    #region From SimpleJson

#pragma warning disable 1591

    [GeneratedCode("simple-json", "1.0.0")]
    interface IJsonSerializerStrategy
    {
        bool TrySerializeNonPrimitiveObject(object input, out object output);
        object DeserializeObject(object value, Type type);
    }

    #endregion
}
