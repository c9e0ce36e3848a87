/*
 * Per-method metadata record, cached per module by ModuleData and keyed by method token. The
 * static GetMethodData overloads route any instruction address to that cache and return null for
 * null or non-CLR addresses. It also resolves a method's display name as Type.Method by asking the
 * module's metadata import first for the method's properties and then for its declaring type's
 * properties.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.VisualStudio.Debugger;

namespace PostSharp.VisualStudio.Debugging.Server
{
    public class MethodData
    {
        private readonly ModuleData moduleData;

        public readonly bool IsAspectMethod;

        public readonly int TargetMethodToken;

        public readonly int SourceMethodToken;

        public readonly List<int> BindingMethodTokens;

        public readonly bool IsAspectGeneratedCode;

        public readonly bool IsCompilerGeneratedCode;
        
        public readonly string MethodFullName;

        public readonly string MethodName;
        
        public readonly string SourceMethodName;

        public readonly DebuggerStepOverAspectBehavior StepOverAspectBehavior;

        /// <summary>
        /// Nullable. InstrumentedThread compares it with two specific values to choose which frames
        /// may be reported as new and which frame decides step-over-aspects.
        /// </summary>
        public readonly int? FirstSequencePointValue;

        public readonly int CodeSize;

        private int methodToken;

        /// <summary>
        /// Resolves the name of the method at a CLR address from its module's metadata import and
        /// the method token.
        /// </summary>
        internal static string GetMethodName(Microsoft.VisualStudio.Debugger.Clr.DkmClrInstructionAddress address)
        {
            return GetMethodName((IMetadataImport)address.ModuleInstance.GetMetaDataImport(), address.MethodId.Token);
        }

        /// <summary>
        /// Joins type and method names with a dot, and a null part becomes empty text. Missing
        /// metadata therefore yields "." and a failed type lookup yields ".Name".
        /// </summary>
        private static string GetMethodName(IMetadataImport metadataImport, int methodToken)
        {
            string typeName, methodName;
            GetMethodName(metadataImport, methodToken, out methodName, out typeName);
            return typeName + "." + methodName;
        }

        /// <summary>
        /// Reads the method's name and owning TypeDef token with GetMemberProps, then reuses the
        /// same buffer for GetTypeDefProps on that token. A null metadata import, or a
        /// BadImageFormatException on the first call, leaves both names null. The same exception on
        /// the second call keeps the method name and sets only the type name to null.
        /// </summary>
        private static unsafe void GetMethodName(IMetadataImport metadataImport, int methodToken, out string methodName, out string typeName)
        {
            if (metadataImport == null)
            {
                methodName = null;
                typeName = null;
                return;
            }

            uint typeDefToken, cchMethod = 256, pcchMethod, sigBlobSize, codeRva, implFlags, cplusTypeFlag;
            uint pdwAttr;
            byte* sigBlob;
            // One 256-character buffer, passed by its capacity, serves both metadata queries.
            var name = new StringBuilder((int)cchMethod);
            void* ppValue;

            try
            {
                metadataImport.GetMemberProps((uint)methodToken,
                    out typeDefToken,
                    name, name.Capacity,
                    out pcchMethod,
                    out pdwAttr, // flags
                    out sigBlob, out sigBlobSize, // signature
                    out codeRva, out implFlags, // rva & implementation flags
                    out cplusTypeFlag, out ppValue
                    );
            }
            catch (BadImageFormatException ex)
            {
                ExceptionTracker.TrackException(ex, false, true);
                methodName = null;
                typeName = null;
                return;
            }

            methodName = name.ToString();
            // Cleared so the type name does not land after the method name in the reused buffer.
            name.Length = 0;

            try
            {
                System.Reflection.TypeAttributes pdwTypeDefFlags;
                int baseClassToken;

                metadataImport.GetTypeDefProps(
                    typeDefToken,
                    name,
                    name.Capacity,
                    out pcchMethod, // the length of the name
                    out pdwTypeDefFlags, // flags
                    out baseClassToken
                    );
            }
            catch (BadImageFormatException ex)
            {
                ExceptionTracker.TrackException(ex, false, true);
                typeName = null;
                return;
            }

            typeName = name.ToString();
        }

        /// <summary>
        /// A null address yields null. Otherwise the module's cache supplies the record, creating
        /// it on the first request.
        /// </summary>
        public static MethodData GetMethodData(Microsoft.VisualStudio.Debugger.Clr.DkmClrInstructionAddress address)
        {
            if (address == null) return null;

            var module = ModuleData.GetModuleData(address.ModuleInstance);
            return module.GetMethodData(address);
        }

        /// <summary>
        /// Accepts any address: non-CLR addresses yield null, and CLR ones go to the overload
        /// above.
        /// </summary>
        public static MethodData GetMethodData(DkmInstructionAddress address)
        {
            var clrAddress = address as Microsoft.VisualStudio.Debugger.Clr.DkmClrInstructionAddress;
            if (clrAddress == null) return null;

            return GetMethodData(clrAddress);            
        }
    }
}
