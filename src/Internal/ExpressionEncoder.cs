/*
 * Turns a DynamoDB expression string into CBOR arrays of the form [operator, operands...] by
 * listening to the parser's rule exits. Each exit pops the operand nodes its rule produced from a
 * shared stack and pushes one combined node, so when parsing ends the stack holds the finished
 * conditions or projection paths. Update actions do not stay on the stack and are collected in a
 * separate array instead. Attribute names and values are substituted while paths and literals are
 * built, so undefined placeholders fail during the parse.
 */
using System.Collections.Generic;
using Amazon.DynamoDBv2.Model;
using PeterO.Cbor;

namespace Amazon.DAX.Internal
{
    /// <summary>
    /// Walks a parsed expression and builds the CBOR nodes that RequestEncoder sends (see its
    /// header), with the attribute names and values substituted. Nodes are built bottom-up on a
    /// stack as each rule is exited.
    /// </summary>
    internal class ExpressionEncoder : DynamoDbGrammarBaseListener
    {
        /// <summary>
        /// Placeholder-to-name substitutions; may be null, in which case any placeholder name
        /// throws.
        /// </summary>
        private readonly Dictionary<string, string> _names;
        private readonly Dictionary<string, AttributeValue> _values;
        /// <summary>
        /// Operand stack; each exit leaves exactly one node for its rule, which the enclosing rule
        /// then consumes.
        /// </summary>
        private readonly Stack<CBORObject> _nodes = new Stack<CBORObject>();
        /// <summary>
        /// Top-level SET, REMOVE, ADD and DELETE nodes, kept in the order their actions appear in
        /// the expression.
        /// </summary>
        private readonly CBORObject _actions = CBORObject.NewArray();

        private ExpressionEncoder(Dictionary<string, string> names, Dictionary<string, AttributeValue> values)
        {
            _names = names;
            _values = values;
        }

        /// <summary>
        /// A projection gives its paths, an update its actions and any other type one condition
        /// node. A syntax error throws ArgumentException and a name or value missing from the
        /// substitutions throws ClientValidationException.
        /// </summary>
        public static CBORObject Encode(ExpressionType type, string expression, Dictionary<string, string> names, Dictionary<string, AttributeValue> values)
        {
            var encoder = new ExpressionEncoder(names, values);
            TwoStageExpressionParser.Parse(type, expression, encoder);
            switch (type)
            {
                case ExpressionType.Projection:
                    // A projection leaves one path node per listed path, and all of them are
                    // gathered in listed order, so "a, b.c" gives [["path","a"],["path","b","c"]].
                    return encoder.Pop(encoder._nodes.Count, CBORObject.NewArray());
                case ExpressionType.Update:
                    return encoder._actions;
                default:
                    return encoder._nodes.Pop();
            }
        }

        /// <summary>
        /// Builds ["path", name, element...]; for a.#b[2] with #b mapped to x this gives
        /// ["path","a","x",2], with the index tagged as a document-path ordinal so it is told apart
        /// from a map key.
        /// </summary>
        public override void ExitPath(DynamoDbGrammarParser.PathContext context)
        {
            var node = Node("path").Add(Name(context.id()));
            foreach (var element in context.pathElement())
            {
                if (element is DynamoDbGrammarParser.MapAccessContext map)
                {
                    node.Add(Name(map.id()));
                }
                else
                {
                    var index = int.Parse(((DynamoDbGrammarParser.ListAccessContext)element).INDEX().GetText());
                    node.Add(CBORObject.FromObjectAndTag(index, (int)DaxCborTypes.TAG_DDB_DOCUMENT_PATH_ORDINAL));
                }
            }
            _nodes.Push(node);
        }

        public override void ExitLiteralSub(DynamoDbGrammarParser.LiteralSubContext context)
        {
            var token = context.GetText();
            // A null substitution map throws the same way as a missing key.
            if (_values == null || !_values.TryGetValue(token, out var value))
            {
                throw new ClientValidationException("An expression attribute value used in expression is not defined; attribute value: " + token);
            }
            _nodes.Push(Node("value").Add(RequestEncoder.EncodeValue(value)));
        }

        public override void ExitFunctionCall(DynamoDbGrammarParser.FunctionCallContext context)
        {
            // The node is named by the function's own identifier, so begins_with(SongTitle, :p)
            // becomes ["begins_with", path, value].
            _nodes.Push(Pop(context.operand().Length, Node(context.ID().GetText())));
        }

        public override void ExitComparator(DynamoDbGrammarParser.ComparatorContext context)
        {
            _nodes.Push(Pop(2, Node(context.comparator_symbol().GetText())));
        }

        public override void ExitIn(DynamoDbGrammarParser.InContext context)
        {
            _nodes.Push(Pop(context.operand().Length, Node("in")));
        }

        public override void ExitBetween(DynamoDbGrammarParser.BetweenContext context)
        {
            // A between rule has three operands: the tested value, then the low and high bounds,
            // in that order.
            _nodes.Push(Pop(3, Node("between")));
        }

        public override void ExitNegation(DynamoDbGrammarParser.NegationContext context)
        {
            _nodes.Push(Pop(1, Node("not")));
        }

        public override void ExitAnd(DynamoDbGrammarParser.AndContext context)
        {
            _nodes.Push(Pop(2, Node("and")));
        }

        public override void ExitOr(DynamoDbGrammarParser.OrContext context)
        {
            _nodes.Push(Pop(2, Node("or")));
        }

        public override void ExitPlusMinus(DynamoDbGrammarParser.PlusMinusContext context)
        {
            _nodes.Push(Pop(2, Node(context.op.Text)));
        }

        public override void ExitSet_action(DynamoDbGrammarParser.Set_actionContext context)
        {
            // Pops the target path and the value, so SET a = :v adds
            // ["SET",["path","a"],["value",v]] to the actions.
            _actions.Add(Pop(2, Node("SET")));
        }

        public override void ExitRemove_action(DynamoDbGrammarParser.Remove_actionContext context)
        {
            // REMOVE takes only the path.
            _actions.Add(Pop(1, Node("REMOVE")));
        }

        public override void ExitAdd_action(DynamoDbGrammarParser.Add_actionContext context)
        {
            _actions.Add(Pop(2, Node("ADD")));
        }

        public override void ExitDelete_action(DynamoDbGrammarParser.Delete_actionContext context)
        {
            _actions.Add(Pop(2, Node("DELETE")));
        }

        private string Name(DynamoDbGrammarParser.IdContext id)
        {
            var token = id.GetText();
            // A plain identifier is used as written; only a placeholder token is looked up in the
            // names.
            if (id.ID() != null)
            {
                return token;
            }
            if (_names == null || !_names.TryGetValue(token, out var name))
            {
                throw new ClientValidationException("An expression attribute name used in the document path is not defined; attribute name: " + token);
            }
            return name;
        }

        private static CBORObject Node(string op)
        {
            return CBORObject.NewArray().Add(op);
        }

        /// <summary>
        /// Appends the last count nodes to the target in the order they were pushed.
        /// </summary>
        private CBORObject Pop(int count, CBORObject target)
        {
            // Filling the array from its end undoes the stack's reversal; with a then b pushed,
            // Pop(2, ["and"]) gives ["and", a, b].
            var popped = new CBORObject[count];
            for (var i = count - 1; i >= 0; i--)
            {
                popped[i] = _nodes.Pop();
            }
            foreach (var node in popped)
            {
                target.Add(node);
            }
            return target;
        }
    }
}
