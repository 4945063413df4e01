/*
 * Merges one schema object into another of the same type by reflection and returns a change object
 * holding what differed, or null when nothing did. Only public properties marked with
 * MessagePack's KeyAttribute are considered. Properties whose type is a MessagePack object class
 * are merged recursively through a generic method built by reflection and cached per type, so
 * nested changes stay partial. DocumentManager uses the result both to update its stored entries
 * and as the payload it broadcasts.
 */
using System;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Reflection;
using MessagePack;
using Callaro.Schema;
using Microsoft.Extensions.Logging;

namespace Callaro
{
    public static class Merger
    {
        static readonly ILogger Log = LogFactory.CreateLogger("Merger");

        static readonly Dictionary<Type, MethodInfo> mergeMethods = new Dictionary<Type, MethodInfo>();

        /// <summary>
        /// Caches the closed generic MergeIntoAndDiff for each type, so MakeGenericMethod runs once
        /// per property type. The lookup needs NonPublic because the method is internal.
        /// </summary>
        static MethodInfo GetGenericMergeMethod(Type type)
        {
            if (!mergeMethods.TryGetValue(type, out var methodInfo))
            {
                methodInfo = typeof(Merger).GetMethod(nameof(MergeIntoAndDiff), BindingFlags.Static | BindingFlags.NonPublic).MakeGenericMethod(type);
                mergeMethods[type] = methodInfo;
            }
            return methodInfo;
        }

        /// <summary>
        /// Lets nested objects whose type is only known at run time use the generic merge; the ref
        /// argument is written back from the argument array, as Invoke leaves it there.
        /// </summary>
        static object MergeIntoAndDiffGeneric(this object source, ref object tRef, Type type)
        {
            var args = new object[] { source, tRef };
            var change = GetGenericMergeMethod(type).Invoke(null, args);
            tRef = args[1];
            return change;
        }

        internal static T MergeIntoAndDiff<T>(this T source, ref T tRef) where T: class
        {
            // Both arguments must be non-null. When their runtime types differ, the target is
            // replaced outright and the source itself is returned as the change.
            if (source.GetType() != tRef.GetType())
            {
                tRef = source;
                return tRef;
            }

            var refObj = tRef;
            // The change object is a new instance of the source's type, so that type needs a
            // parameterless constructor. Properties left unset keep whatever that constructor
            // gives them.
            T changeObj = (T)Activator.CreateInstance(source.GetType());
            var hasChanges = false;
            foreach (var field in source.GetType().GetProperties())
            {
                var keyAtt = field.GetCustomAttribute(typeof(KeyAttribute));
                var messagePackObj = field.PropertyType.GetCustomAttribute(typeof(MessagePackObjectAttribute));
                if (keyAtt != null)
                {
                    var objValue = field.GetValue(source);
                    var docValue = field.GetValue(refObj);

                    // Primitives that differ are copied at once; equal primitives fall through to
                    // the else branch.
                    if (field.PropertyType.IsPrimitive && !objValue.Equals(docValue))
                    {
                        field.SetValue(refObj, objValue);
                        field.SetValue(changeObj, objValue);
                        hasChanges = true;
                    }
                    else
                    {
                        var nullable = (field.PropertyType.IsGenericType && field.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>)) || !field.PropertyType.IsValueType;

                        if (nullable && objValue == null) // Skip null values (don't allow for setting properties to null).
                            continue;

                        // Equal non-nullable values, such as unchanged primitives or structs, are
                        // still copied into the change without marking it changed. The diff is
                        // therefore sparse only for reference and Nullable properties.
                        if (!nullable && docValue.Equals(objValue))
                        {
                            field.SetValue(changeObj, objValue);
                        }
                        else if (nullable && docValue == null)
                        {
                            // Don't need to recurse/merge if the docValue was null;
                            // Just set it straight away.
                            field.SetValue(refObj, objValue);
                            field.SetValue(changeObj, objValue);
                            hasChanges = true;
                            continue;
                        }
                        else if (messagePackObj != null && !field.PropertyType.IsValueType) // Merge and diff sub-objects.
                        {
                            // Nested MessagePack objects are merged recursively, so the change
                            // holds only the differing sub-properties; structs are compared whole below.
                            var change = MergeIntoAndDiffGeneric(objValue, ref docValue, field.PropertyType);

                            if (change != null)
                            {
                                field.SetValue(changeObj, change);
                                field.SetValue(refObj, docValue);
                                hasChanges = true;
                            }
                        }
                        else if (!objValue.Equals(docValue))
                        {
                            field.SetValue(refObj, objValue);
                            field.SetValue(changeObj, objValue);
                            hasChanges = true;
                        }
                    }
                }
            }

            if (!hasChanges)
                return null;

            return changeObj;
        }
    }
}
