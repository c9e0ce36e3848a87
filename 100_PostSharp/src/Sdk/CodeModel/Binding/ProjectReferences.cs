/*
 * Collects project references for one source and binding context, indexed by short name compared
 * case-insensitively. Add rejects a reference whose short name and reference path both match one
 * already stored, returning false and tracing the duplicate; otherwise it stores the reference and
 * traces the addition. ContainsReferenceName narrows by short name first and then checks full
 * assembly-name equality.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.CodeModel.Binding
{
    public sealed class ProjectReferences : IEnumerable<ProjectReference>
    {
        private readonly BindingContext bindingContext;
        private readonly MultiDictionary<string, ProjectReference> byShortName = new MultiDictionary<string, ProjectReference>(16, StringComparer.OrdinalIgnoreCase);

        public string Source { get; }

        public ProjectReferences( BindingContext bindingContext, string source)
        {
            this.bindingContext = bindingContext;
            this.Source = source;
        }

        /// <summary>
        /// Duplicates are judged by reference path, ignoring case, only among entries with the same
        /// short name, so two references with one path but different short names are both kept.
        /// </summary>
        public bool Add(ProjectReference packageReference)
        {
            if ( this.byShortName.GetByKey(packageReference.ShortName).Any(
                    r => string.Equals(r.ReferencePath, packageReference.ReferencePath, StringComparison.OrdinalIgnoreCase)))
            {
                CoreTrace.BindingConfiguration?.WriteLine($"Project reference '{packageReference}' already added into '{this.Source}' in {this.bindingContext} context.");
                return false;
            }
            else
            {
                CoreTrace.BindingConfiguration?.WriteLine($"Added reference '{packageReference}' into '{this.Source}' in {this.bindingContext} context.");
                this.byShortName.Add(new KeyValuePair<string, ProjectReference>(packageReference.ShortName, packageReference));
                return true;
            }
        }

        public IEnumerable<ProjectReference> GetByShortName(string assemblyShortName)
        {
            return this.byShortName[assemblyShortName];
        }

        /// <summary>
        /// Only entries filed under the name's short name are compared, each with AssemblyComparer
        /// against its ReferenceAssemblyName; the first match returns true.
        /// </summary>
        public bool ContainsReferenceName( IAssemblyName name )
        {
            var enumerator = this.byShortName.GetEnumeratorByKey( name.Name );

            while ( enumerator.MoveNext() )
            {
               if (AssemblyComparer.GetInstance().Equals( name, enumerator.Current.ReferenceAssemblyName ))
               {
                   return true;
               }
            }

            return false;
        }

        public ICollection<string> ShortNames => this.byShortName.Keys;

        /// <summary>
        /// Yields every stored reference, including several stored under one short name.
        /// </summary>
        public IEnumerator<ProjectReference> GetEnumerator()
        {
            foreach (var element in this.byShortName)
            {
                yield return element.Value;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        /// <summary>
        /// Goes through Add one by one, so duplicates are skipped and traced; the individual
        /// results are discarded.
        /// </summary>
        public void AddRange(IEnumerable<ProjectReference> references)
        {
            foreach ( var reference in references )
            {
                this.Add(reference);
            }
        }


    }
}
