// Part of a stand-in for the cache cluster server, used for tests and the example.
// Evaluates the parsed expression nodes the client sends: conditions, filters, key conditions,
// projections and update actions, against an item held as name -> value.
using System.Collections.Generic;
using System.Linq;
using PeterO.Cbor;

namespace DaxStandIn
{
    public static class Expressions
    {
        private static readonly string[] TypeNames = { "S", "N", "B", "SS", "NS", "BS", "L", "M", "BOOL", "NULL" };

        public static bool Condition(CBORObject node, Dictionary<string, CBORObject> item)
        {
            var op = Op(node);
            switch (op)
            {
                case "and":
                    Arity(node, 2);
                    return Condition(node[1], item) & Condition(node[2], item);
                case "or":
                    Arity(node, 2);
                    return Condition(node[1], item) | Condition(node[2], item);
                case "not":
                    Arity(node, 1);
                    return !Condition(node[1], item);
                case "=":
                case "<>":
                case "<":
                case "<=":
                case ">":
                case ">=":
                {
                    Arity(node, 2);
                    var a = Operand(node[1], item, false);
                    var b = Operand(node[2], item, false);
                    return a != null && b != null && Compare(op, a, b);
                }
                case "between":
                {
                    Arity(node, 3);
                    var a = Operand(node[1], item, false);
                    var low = Operand(node[2], item, false);
                    var high = Operand(node[3], item, false);
                    return a != null && low != null && high != null && Compare(">=", a, low) && Compare("<=", a, high);
                }
                case "in":
                {
                    // The real service allows at most 100 values in an IN list. This stub accepts
                    // any number of values after the first operand.
                    if (node.Count < 3) throw Invalid("in needs at least one value");
                    var a = Operand(node[1], item, false);
                    var found = false;
                    for (var i = 2; i < node.Count; i++)
                    {
                        var b = Operand(node[i], item, false);
                        found |= a != null && b != null && Values.Equal(a, b);
                    }
                    return found;
                }
                case "attribute_exists":
                    Arity(node, 1);
                    return Get(item, Path(node[1])) != null;
                case "attribute_not_exists":
                    Arity(node, 1);
                    return Get(item, Path(node[1])) == null;
                case "attribute_type":
                {
                    Arity(node, 2);
                    var value = Get(item, Path(node[1]));
                    var type = Operand(node[2], item, false);
                    if (Values.TypeOf(type) != "S" || !TypeNames.Contains(type.AsString()))
                    {
                        throw Invalid("attribute_type needs one of S, N, B, SS, NS, BS, L, M, BOOL, NULL");
                    }
                    return value != null && Values.TypeOf(value) == type.AsString();
                }
                case "begins_with":
                {
                    Arity(node, 2);
                    var a = Operand(node[1], item, false);
                    var b = Operand(node[2], item, false);
                    var type = Values.TypeOf(a);
                    if (a == null || b == null || type != Values.TypeOf(b)) return false;
                    if (type == "S") return a.AsString().StartsWith(b.AsString(), System.StringComparison.Ordinal);
                    if (type != "B") return false;
                    var bytes = a.GetByteString();
                    var prefix = b.GetByteString();
                    return bytes.Length >= prefix.Length && bytes.Take(prefix.Length).SequenceEqual(prefix);
                }
                case "contains":
                {
                    Arity(node, 2);
                    var a = Operand(node[1], item, false);
                    var b = Operand(node[2], item, false);
                    if (a == null || b == null) return false;
                    var type = Values.TypeOf(a);
                    if (type == "S") return Values.TypeOf(b) == "S" && a.AsString().Contains(b.AsString());
                    return (Values.IsSet(type) || type == "L") && Values.Contains(a, b);
                }
                default:
                    throw Invalid("Not a condition: " + op);
            }
        }

        private static bool Compare(string op, CBORObject a, CBORObject b)
        {
            if (op == "=") return Values.Equal(a, b);
            if (op == "<>") return !Values.Equal(a, b);
            var c = Values.Compare(a, b);
            if (c == null) return false;
            switch (op)
            {
                case "<": return c < 0;
                case "<=": return c <= 0;
                case ">": return c > 0;
                default: return c >= 0;
            }
        }

        /// <summary>
        /// The value of an operand, or null when a path is missing. In an update (strict) a missing
        /// path is an error, as in the real service.
        /// </summary>
        public static CBORObject Operand(CBORObject node, Dictionary<string, CBORObject> item, bool strict)
        {
            var op = Op(node);
            switch (op)
            {
                case "path":
                {
                    var value = Get(item, Path(node));
                    if (value == null && strict) throw Invalid("The provided expression refers to an attribute that does not exist in the item");
                    return value;
                }
                case "value":
                    Arity(node, 1);
                    if (Values.TypeOf(node[1]) == null) throw Invalid("Unsupported value in expression");
                    return node[1];
                case "size":
                {
                    Arity(node, 1);
                    var value = Operand(node[1], item, strict);
                    switch (Values.TypeOf(value))
                    {
                        case null: return null;
                        case "S": return CBORObject.FromObject(value.AsString().Length);
                        case "B": return CBORObject.FromObject(value.GetByteString().Length);
                        case "N":
                        case "BOOL":
                        case "NULL":
                            throw Invalid("size does not apply to type " + Values.TypeOf(value));
                        default: return CBORObject.FromObject(value.Count);
                    }
                }
                case "+":
                case "-":
                {
                    Arity(node, 2);
                    var a = Operand(node[1], item, strict);
                    var b = Operand(node[2], item, strict);
                    if (a == null || b == null) return null;
                    if (Values.TypeOf(a) != "N" || Values.TypeOf(b) != "N") throw Invalid("An operand of " + op + " is not a number");
                    var x = Values.Number(a);
                    var y = Values.Number(b);
                    return Values.FromNumber(op == "+" ? x.Add(y) : x.Subtract(y));
                }
                case "if_not_exists":
                {
                    Arity(node, 2);
                    return Get(item, Path(node[1])) ?? Operand(node[2], item, strict);
                }
                case "list_append":
                {
                    Arity(node, 2);
                    var a = Operand(node[1], item, strict);
                    var b = Operand(node[2], item, strict);
                    if (a == null || b == null) return null;
                    if (Values.TypeOf(a) != "L" || Values.TypeOf(b) != "L") throw Invalid("An operand of list_append is not a list");
                    var list = CBORObject.NewArray();
                    foreach (var element in a.Values.Concat(b.Values)) list.Add(element);
                    return list;
                }
                default:
                    throw Invalid("Not an operand: " + op);
            }
        }

        /// <summary>["path", name, (name | 3324-tagged index)...] as a list of strings and ints.</summary>
        public static List<object> Path(CBORObject node)
        {
            if (Op(node) != "path" || node.Count < 2 || node[1].Type != CBORType.TextString) throw Invalid("A document path is required");
            var path = new List<object> { node[1].AsString() };
            for (var i = 2; i < node.Count; i++)
            {
                var element = node[i];
                if (element.HasMostOuterTag(Values.IndexTag) && element.UntagOne().IsNumber)
                {
                    path.Add(element.UntagOne().AsInt32Value());
                }
                else if (element.Type == CBORType.TextString)
                {
                    path.Add(element.AsString());
                }
                else
                {
                    throw Invalid("Malformed document path");
                }
            }
            return path;
        }

        public static CBORObject Get(Dictionary<string, CBORObject> item, List<object> path)
        {
            item.TryGetValue((string)path[0], out var value);
            for (var i = 1; i < path.Count && value != null; i++)
            {
                value = Child(value, path[i]);
            }
            return value;
        }

        private static CBORObject Child(CBORObject value, object element)
        {
            var type = Values.TypeOf(value);
            if (element is string name)
            {
                return type == "M" ? value.GetOrDefault(name, null) : null;
            }
            var index = (int)element;
            return type == "L" && index >= 0 && index < value.Count ? value[index] : null;
        }

        /// <summary>[values in projection order], undefined for a path the item does not have.</summary>
        public static CBORObject Project(CBORObject projection, Dictionary<string, CBORObject> item)
        {
            if (projection.Type != CBORType.Array) throw Invalid("A projection must be a list of paths");
            var values = CBORObject.NewArray();
            foreach (var path in projection.Values)
            {
                values.Add(Get(item, Path(path)) ?? CBORObject.Undefined);
            }
            return values;
        }

        /// <summary>
        /// Applies update actions in order to target (a copy of the item); operands read the item as
        /// it was before the update. Returns the top-level names the actions touched.
        /// </summary>
        public static HashSet<string> Update(CBORObject actions, TableDef table, Dictionary<string, CBORObject> before, Dictionary<string, CBORObject> target)
        {
            var touched = new HashSet<string>();
            if (actions.Type != CBORType.Array) throw Invalid("An update must be a list of actions");
            foreach (var action in actions.Values)
            {
                var op = Op(action);
                Arity(action, op == "REMOVE" ? 1 : 2);
                var path = Path(action[1]);
                var name = (string)path[0];
                if (table.IsKey(name)) throw Invalid("Cannot update attribute " + name + ". This attribute is part of the key");
                // Actions on the same or overlapping paths are applied one after another here. The
                // real service rejects an update expression whose document paths overlap.
                touched.Add(name);
                var current = Get(target, path);
                switch (op)
                {
                    case "SET":
                        Set(target, path, Values.Clone(Operand(action[2], before, true) ?? throw Invalid("SET needs a value")));
                        break;
                    case "REMOVE":
                        Set(target, path, null);
                        break;
                    // ADD is accepted on nested paths here. The real service allows ADD only on
                    // top-level attributes.
                    case "ADD":
                    {
                        var value = Operand(action[2], before, true);
                        var type = Values.TypeOf(value);
                        if (type != "N" && !Values.IsSet(type)) throw Invalid("ADD needs a number or a set");
                        if (current == null)
                        {
                            Set(target, path, Values.Clone(value));
                        }
                        else if (Values.TypeOf(current) != type)
                        {
                            throw Invalid("ADD: the operand type does not match the attribute's type " + Values.TypeOf(current));
                        }
                        else if (type == "N")
                        {
                            Set(target, path, Values.FromNumber(Values.Number(current).Add(Values.Number(value))));
                        }
                        else
                        {
                            var union = current.Values.ToList();
                            union.AddRange(value.Values.Where(x => !union.Any(y => Values.Equal(x, y))));
                            Set(target, path, MakeSet(type, union));
                        }
                        break;
                    }
                    // DELETE is accepted on nested paths here. The real service allows DELETE only
                    // on top-level attributes.
                    case "DELETE":
                    {
                        var value = Operand(action[2], before, true);
                        var type = Values.TypeOf(value);
                        if (!Values.IsSet(type)) throw Invalid("DELETE needs a set");
                        if (current == null) break;
                        if (Values.TypeOf(current) != type) throw Invalid("DELETE: the operand type does not match the attribute's type " + Values.TypeOf(current));
                        var rest = current.Values.Where(x => !Values.Contains(value, x)).ToList();
                        if (rest.Count == 0) Set(target, path, null);
                        else Set(target, path, MakeSet(type, rest));
                        break;
                    }
                    default:
                        throw Invalid("Unknown update action: " + op);
                }
            }
            return touched;
        }

        private static CBORObject MakeSet(string type, List<CBORObject> elements)
        {
            var array = CBORObject.NewArray();
            foreach (var element in elements) array.Add(Values.Clone(element));
            return CBORObject.FromObjectAndTag(array, Values.SetTag(type));
        }

        /// <summary>Sets the value at path, or removes it when value is null.</summary>
        private static void Set(Dictionary<string, CBORObject> item, List<object> path, CBORObject value)
        {
            var name = path[path.Count - 1] as string;
            var parent = path.Count == 1 ? null : Get(item, path.Take(path.Count - 1).ToList());
            var type = Values.TypeOf(parent);
            if (path.Count == 1 && value == null) item.Remove(name);
            else if (path.Count == 1) item[name] = value;
            else if (name != null && type == "M" && value == null) parent.Remove(CBORObject.FromObject(name));
            else if (name != null && type == "M") parent.Set(name, value);
            else if (name == null && type == "L")
            {
                var index = (int)path[path.Count - 1];
                if (index >= parent.Count) { if (value != null) parent.Add(value); }
                else if (value == null) parent.RemoveAt(index);
                else parent[index] = value;
            }
            else if (value != null || parent != null) throw Invalid("The document path provided in the update expression is invalid for update");
        }

        private static string Op(CBORObject node)
        {
            if (node == null || node.Type != CBORType.Array || node.IsTagged || node.Count == 0 || node[0].Type != CBORType.TextString)
            {
                throw Invalid("Malformed expression node");
            }
            return node[0].AsString();
        }

        private static void Arity(CBORObject node, int count)
        {
            if (node.Count != count + 1) throw Invalid(node[0].AsString() + " takes " + count + " operand(s)");
        }

        private static StandInError Invalid(string message)
        {
            return StandInError.Validation("Invalid expression: " + message);
        }
    }
}
