/*
 * Copies property values from one object into another by matching public property names through
 * reflection, recursing into nested custom objects and lists of them. The list overload creates a
 * fresh TDestination per source item and sends each through the single-object overload, awaiting
 * all the tasks together. A property is skipped when either side is marked NotMapped, the source
 * side cannot be read or the destination side cannot be written.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Reflection;
using ZALTEREL.Internal.Common.Helpers.ValidateHelpers;

namespace ZALTEREL.Internal.Common.Helpers.MappingHelpers
{
    public static class Mapper
    {
        /// <summary>
        /// A null source yields an empty list, never null.
        /// </summary>
        public static async Task<List<TDestination>> Auto<TDestination>(IEnumerable<object>? source)
            where TDestination : class, new()
        {
            var destination = new List<TDestination>();

            if (source == null)
                return await Task.FromResult(destination);

            var listEnumerable = source.GetEnumerator();
            var tasks = new List<Task<TDestination>>();

            while (listEnumerable.MoveNext())
            {
                var instance = new TDestination();
                tasks.Add(Auto(listEnumerable.Current, instance));
            }
            // Task.WhenAll returns results in the order the tasks were added, so the output keeps
            // the source order.
            destination = (await Task.WhenAll(tasks)).ToList();

            return await Task.FromResult(destination);
        }

        /// <summary>
        /// A null source returns the given destination unchanged, possibly null; otherwise the
        /// destination is filled in place, created first when none is passed, and returned.
        /// </summary>
        public static async Task<TDestination> Auto<TDestination>(object? source, TDestination? destination = null)
            where TDestination : class, new()
        {
            if (source == null)
                return await Task.FromResult(destination);

            destination ??= new TDestination();

            var sourceInfos = source.GetType().GetProperties();

            foreach (var sourceInfo in sourceInfos)
            {
                // Matching uses the destination's runtime type and an exact, case-sensitive name,
                // so nested calls that pass an instance typed only as object still find its
                // properties.
                var destinationInfo = destination.GetType().GetProperty(sourceInfo.Name);

                if (destinationInfo == null ||
                    sourceInfo.GetCustomAttributes(typeof(NotMappedAttribute), true).Any() ||
                    !sourceInfo.CanRead ||
                    destinationInfo.GetCustomAttributes(typeof(NotMappedAttribute), true).Any() ||
                    !destinationInfo.CanWrite)
                {
                    continue;
                }

                var value = sourceInfo.GetValue(source, null);

                // A null value is written only where the destination property is nullable: a null
                // reaches a string? property, while an int or a non-nullable string property keeps
                // its current value.
                if (value == null)
                {
                    var nullabilityContext = new NullabilityInfoContext();
                    var nullabilityInfo = nullabilityContext.Create(destinationInfo);
                    if (nullabilityInfo.WriteState != NullabilityState.Nullable)
                    {
                        continue;
                    }
                    destinationInfo.SetValue(destination, value);
                    continue;
                }

                // When both sides are custom objects, a new instance of the destination property
                // type is filled recursively and assigned; Activator.CreateInstance needs a public
                // parameterless constructor for this.
                if (ValidateHelper.IsCustomObjectType(destinationInfo!.PropertyType)
                    && ValidateHelper.IsCustomObjectType(sourceInfo.PropertyType))
                {
                    var instance = Activator.CreateInstance(destinationInfo.PropertyType);

                    if (instance == null)
                    {
                        continue;
                    }

                    var result = await Auto(value, instance);

                    destinationInfo.SetValue(destination, result);
                }
                else if (ValidateHelper.IsEnumerableCustomObjectType(sourceInfo.PropertyType)
                    && ValidateHelper.IsEnumerableCustomObjectType(destinationInfo.PropertyType))
                {
                    // The new list's item type is the destination's first generic argument, so a
                    // List<ItemDto> property gets a new List<ItemDto>; the destination property
                    // must accept that list type.
                    var collectionItemType = destinationInfo.PropertyType.GetGenericArguments()[0];
                    Type? listType = typeof(List<>);

                    if (collectionItemType == null)
                    {
                        continue;
                    }

                    Type[] listGenericTypeArgs = { collectionItemType };
                    var constructedListType = listType.MakeGenericType(listGenericTypeArgs);
                    var list = (System.Collections.IList)Activator.CreateInstance(constructedListType)!;

                    System.Collections.IEnumerator? listEnumerable = null;
                    if (sourceInfo.GetValue(source, null) != null)
                        listEnumerable = ((System.Collections.IEnumerable?)sourceInfo.GetValue(source, null))?.GetEnumerator();


                    if (listEnumerable == null || list == null)
                    {
                        continue;
                    }

                    if (ValidateHelper.IsCustomObjectType(collectionItemType))
                    {
                        while (listEnumerable.MoveNext())
                        {
                            var instance = Activator.CreateInstance(destinationInfo.PropertyType.GetGenericArguments()[0]);
                            if (instance == null)
                            {
                                continue;
                            }
                            list.Add(await Auto(listEnumerable.Current, instance));
                        }
                    }
                    destinationInfo.SetValue(destination, list);
                }
                else if (destinationInfo.PropertyType == sourceInfo.PropertyType)
                    destinationInfo.SetValue(destination, value);
            }

            return await Task.FromResult(destination);
        }
    }
}
