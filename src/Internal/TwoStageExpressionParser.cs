/*
 * Parses a DynamoDB projection, condition or update expression with the ANTLR grammar and replays
 * the tree into the caller's listener. Parsing first tries fast SLL prediction with a strategy
 * that aborts on the first problem. Only if that fails does it rewind the tokens and reparse with
 * full LL prediction and an error listener, which turns a syntax error into an ArgumentException
 * naming the expression type.
 */
using System;

using Antlr4.Runtime;
using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;

namespace Amazon.DAX.Internal
{
    /// <summary>
    /// Expression parser based on ANTLR4 grammar.
    /// </summary>
    internal class TwoStageExpressionParser
    {
        /// <summary>
        /// The listener gets enter and exit callbacks only after the whole expression has parsed; a
        /// syntax error throws before any callback.
        /// </summary>
        public static void Parse(ExpressionType type, string expression, DynamoDbGrammarBaseListener listener)
        {
            if (expression == null)
            {
                throw new ArgumentNullException("expression");
            }
            if(listener == null)
            {
                throw new ArgumentNullException("listener");
            }
            IAntlrErrorListener<IToken> errorListener = new ErrorListener(type);
            IParseTree tree = Tree(type, expression, errorListener);
            
            ParseTreeWalker.Default.Walk(listener, tree);
        }

        private static IParseTree Tree(ExpressionType type,
            string expression,
            IAntlrErrorListener<IToken> errorListener)
        {
            //  Create ANTLR objects
            ICharStream charStream = CharStreams.fromstring(expression);
            var lexer = new DynamoDbGrammarLexer(charStream);
            // With its listeners removed, the lexer reports nothing itself; bad input surfaces
            // through the parser.
            lexer.RemoveErrorListeners();

            ITokenStream tokenStream = new CommonTokenStream(lexer);
            var parser = new DynamoDbGrammarParser(tokenStream);
            parser.BuildParseTree = true;

            //  First pass optimistic strategy: SLL prediction with BailErrorStrategy 
            parser.RemoveErrorListeners();
            // BailErrorStrategy throws ParseCanceledException instead of recovering, and that
            // exception triggers the second stage below.
            parser.ErrorHandler = new BailErrorStrategy();
            parser.Interpreter.PredictionMode = global::Antlr4.Runtime.Atn.PredictionMode.SLL;

            try
            {
                return ParseExpression(type, expression, parser);
            }
            catch (ParseCanceledException)
            {
                // SLL mode failed - try full LL mode
                tokenStream.Seek(0);
                // The Seek(0) call above and this Reset must both happen, so the second pass
                // starts at the first token with fresh parser state.
                parser.Reset();
                parser.AddErrorListener(errorListener);
                // DefaultErrorStrategy reports errors to listeners, and ErrorListener throws on
                // the first report, so invalid input never yields a recovered tree.
                parser.ErrorHandler = new DefaultErrorStrategy();
                parser.Interpreter.PredictionMode = global::Antlr4.Runtime.Atn.PredictionMode.LL;
                
                return ParseExpression(type, expression, parser);
            }
        }

        // Only valid expression types
        private static IParseTree ParseExpression(ExpressionType type, string expression, DynamoDbGrammarParser parser)
        {
            switch (type)
            {
                case ExpressionType.Projection:
                    return parser.projection_();
                case ExpressionType.Condition:
                case ExpressionType.KeyCondition:
                case ExpressionType.Filter:
                    return parser.condition_();
                case ExpressionType.Update:
                    return parser.update_();
            }
            // Reached only for an ExpressionType value outside the named cases, such as a cast
            // integer.
            throw new ArgumentException("Unknown expression type " + type.ToString());
        }
    }

    /// <summary>
    /// Converts the first syntax error into an ArgumentException that gives the expression type,
    /// the offending token text, the line and the character position.
    /// </summary>
    internal class ErrorListener : IAntlrErrorListener<IToken>
    {
        private ExpressionType _type;
        public ErrorListener(ExpressionType type)
        {
            _type = type;
        }
        public void SyntaxError([NotNull] System.IO.TextWriter output, [NotNull] IRecognizer recognizer, [Nullable] IToken offendingSymbol, int line, int charPositionInLine, [NotNull] string msg, [Nullable] RecognitionException e)
        {
            throw new System.ArgumentException("Invalid " + _type.ToString()
                + ": Syntax error; token: \""
                + offendingSymbol.Text + "\", near line "
                + line.ToString()
                + " char "
                + charPositionInLine.ToString());
        }
    }
}
