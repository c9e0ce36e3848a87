using System;

class UnimplementedHostBridge : IMetaDataImport
{
    void IMetaDataImport.__n8dbf8d3dca0c78e9ee48d2f0(uint _0)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.__nd7179e28e527ca1424f8ce13(uint _0)
    {
        throw new NotSupportedException();
    }
    void IMetaDataImport.__n03114208498085dd23a0ca38(uint _0, uint _1)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.__nb84d1ab8a5ffe63a02424dd9(ref uint _0, uint[] _1, uint _2)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.__n9ee0f0a41f2310e51807fb57(ref uint _0, uint _1, uint[] _2, uint _3)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.__n8e80a25a029fd2034d628ccd(ref uint _0, uint[] _1, uint _2)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.__ndb05bde455e3070eacba44df(string _0, uint _1)
    {
        throw new NotSupportedException();
    }
    Guid IMetaDataImport.__n76c3c7840cc30b0327cde4ac(System.Text.StringBuilder _0, uint _1, out uint _2)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.__n4b7e77f01ba83bb34d120e61()
    {
        throw new NotSupportedException();
    }
    unsafe uint IMetaDataImport.__nebfdfab8f07b7587b45331cc(uint _0, char* _1, int _2, int* _3, IntPtr _4)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.__na6c16d523de9a9a9239cc79a(uint _0, out uint _1)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.__nd12c055d730cd887f78302e0(uint _0, out uint _1, System.Text.StringBuilder _2, uint _3)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.__n4559c1de77a216f4434b9d33(uint _0, ref Guid _1, out object _2)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.__n5b64099644f5e15f2b39bd5f(ref uint _0, uint _1, uint[] _2, uint _3)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.__nea78af30492ed834e7a4cbf9(ref uint _0, uint _1, string _2, uint[] _3, uint _4)
    {
        throw new NotSupportedException();
    }
    unsafe uint IMetaDataImport.__n3bd84d2e81e0a143dae04de3(ref uint _0, uint _1, uint* _2, uint _3)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.__n99dd9b8e6bcb10bbd7bd970f(ref uint _0, uint _1, string _2, uint[] _3, uint _4)
    {
        throw new NotSupportedException();
    }
    unsafe uint IMetaDataImport.__n69b089432f44a154d352f6fd(ref uint _0, uint _1, uint* _2, uint _3)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.__nb3baeccb03727fcd5ab200a6(ref uint _0, uint _1, string _2, uint[] _3, uint _4)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.__ne421c2b211c2acf717edb500(ref uint _0, uint _1, uint[] _2, uint _3)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.__n75c592f29cef09b45e4124d4(ref uint _0, uint _1, uint[] _2, uint _3)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.__n9447290a99de54431b1891fa(ref uint _0, uint _1, uint[] _2, uint[] _3, uint _4)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.__nb693eb956bde87bab3bb2be2(ref uint _0, uint _1, uint _2, uint[] _3, uint _4)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.__n2ad6f9888fb75accd9010525(uint _0, string _1, byte[] _2, uint _3)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.__n26f5cb3c2edba31d5dcb7047(uint _0, string _1, byte[] _2, uint _3)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.__n2ffdc79e6f1052d8e9bb7cbd(uint _0, string _1, byte[] _2, uint _3)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.__n57ee2f01019a42cc94deeb30(uint _0, string _1, byte[] _2, uint _3)
    {
        throw new NotSupportedException();
    }
    unsafe uint IMetaDataImport.__n38ed19e962c93bbae4657ce8(uint _0, out uint _1, char* _2, int _3, out int _4, IntPtr _5, IntPtr _6, IntPtr _7, IntPtr _8)
    {
        throw new NotSupportedException();
    }
    unsafe uint IMetaDataImport.__n235560dfeb33d585adc92aca(uint _0, ref uint _1, System.Text.StringBuilder _2, uint _3, out uint _4, out byte* _5)
    {
        throw new NotSupportedException();
    }
    unsafe uint IMetaDataImport.__n36acb9d009498fa83e8a7baa(ref uint _0, uint _1, uint* _2, uint _3)
    {
        throw new NotSupportedException();
    }
    unsafe uint IMetaDataImport.__na8831b5c9efff5008e32f4be(ref uint _0, uint _1, uint* _2, uint _3)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.__nd94c46e002520777eb41b283(uint _0, out uint _1, System.Text.StringBuilder _2, uint _3, out uint _4, out uint _5, out uint _6, out uint _7, out uint _8, out uint _9, uint[] _a, uint _b)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.__nd182020e02a2ae71bc11c7a4(ref uint _0, uint _1, uint[] _2, uint _3)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.__n76a2c8c8bfa60bc40397ff65(uint _0, uint _1)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.__nabcf8f417aeeb361a20d5c95(uint _0, out uint _1, COR_FIELD_OFFSET[] _2, uint _3, out uint _4)
    {
        throw new NotSupportedException();
    }
    unsafe uint IMetaDataImport.__n816630151d306cba8754b735(uint _0, out byte* _1)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.__n6b68de8270d7635878734ccd(uint _0, out uint _1)
    {
        throw new NotSupportedException();
    }
    unsafe uint IMetaDataImport.__n41e1e26fbae0b69a3e588e98(uint _0, out uint _1, out void* _2)
    {
        throw new NotSupportedException();
    }
    unsafe uint IMetaDataImport.__nec8f8e2b35958c77556fad5e(uint _0, out byte* _1)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.__n0a9ce5b53257f36710fe9f8f(uint _0, System.Text.StringBuilder _1, uint _2)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.__nef9c4014ec02299d589116b6(ref uint _0, uint[] _1, uint _2)
    {
        throw new NotSupportedException();
    }
    unsafe uint IMetaDataImport.__n4353794088a53d6898cc0720(uint _0, out byte* _1)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.__n2decb174b6ece0d360fa698d(uint _0)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.__nc377532b77914c551d910230(ref uint _0, uint[] _1, uint _2)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.__n968a5c247a63b127b44f22db(uint _0, System.Text.StringBuilder _1, uint _2)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.__n976f7ab96b12c016d8636796(uint _0, out uint _1, System.Text.StringBuilder _2, uint _3, out uint _4)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.__n18bbd1cb77a67b3c4e1097dc(ref uint _0, uint[] _1, uint _2)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.__n562ae68b20f914eb4931a02a(ref uint _0, uint[] _1, uint _2)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.__na2f5a9619d23ba5f10828fa7(ref uint _0, uint[] _1, uint _2)
    {
        throw new NotSupportedException();
    }
    int IMetaDataImport.__nff428b0b9b46605fcf5c0c9b(uint _0, uint _1, out uint _2)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.__nb9e89b62e4c298358b72bffc(ref uint _0, uint _1, uint _2, uint[] _3, uint _4)
    {
        throw new NotSupportedException();
    }
    unsafe uint IMetaDataImport.__n2496c0bcb3e59ba03741b214(uint _0, out uint _1, out uint _2, out void* _3)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.__n5f2eda16ed9ba5616c8496b1(uint _0, string _1)
    {
        throw new NotSupportedException();
    }
    unsafe uint IMetaDataImport.__nf41b2ba3c11dbe82a19d30cb(uint _0, out uint _1, System.Text.StringBuilder _2, uint _3, out uint _4, out uint _5, out byte* _6, out uint _7, out uint _8, out uint _9, out uint _a, out void* _b)
    {
        throw new NotSupportedException();
    }
    unsafe uint IMetaDataImport.__n906289ba63565bdfc3d569a3(uint _0, out uint _1, System.Text.StringBuilder _2, uint _3, out uint _4, out uint _5, out byte* _6, out uint _7, out uint _8, out void* _9)
    {
        throw new NotSupportedException();
    }
    unsafe uint IMetaDataImport.__n169c1564f98afaa7d10a8f28(uint _0, out uint _1, System.Text.StringBuilder _2, uint _3, out uint _4, out uint _5, out byte* _6, out uint _7, out uint _8, out void* _9, out uint _a, out uint _b, out uint _c, uint[] _d, uint _e)
    {
        throw new NotSupportedException();
    }
    unsafe uint IMetaDataImport.__n7c73b1766c896328bcf0742e(uint _0, out uint _1, out uint _2, System.Text.StringBuilder _3, uint _4, out uint _5, out uint _6, out uint _7, out void* _8)
    {
        throw new NotSupportedException();
    }
    unsafe uint IMetaDataImport.__n72b5e9d75c004703d51bff33(uint _0, string _1, out void* _2)
    {
        throw new NotSupportedException();
    }
    bool IMetaDataImport.__nb04611e0c868df5e54e3f0ed(uint _0)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.__n87743a81ec1be226bbcd8538(uint _0)
    {
        throw new NotSupportedException();
    }
    unsafe uint IMetaDataImport.__n99f8bb41856dbdff31a5d7b1(void* _0, uint _1)
    {
        throw new NotSupportedException();
    }
    int IMetaDataImport.__n61b0a3b09369b6698aedb080(uint _0)
    {
        throw new NotSupportedException();
    }
}
