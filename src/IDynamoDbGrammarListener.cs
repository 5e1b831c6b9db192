using System;
using Antlr4.Runtime.Misc;
using IErrorNode = Antlr4.Runtime.Tree.IErrorNode;
using IParseTreeListener = Antlr4.Runtime.Tree.IParseTreeListener;
using ITerminalNode = Antlr4.Runtime.Tree.ITerminalNode;
using IToken = Antlr4.Runtime.IToken;
using ParserRuleContext = Antlr4.Runtime.ParserRuleContext;

/// <summary>
/// This interface defines a complete listener for a parse tree produced by
/// <see cref="global::DynamoDbGrammarParser"/>.
/// </summary>
[System.CodeDom.Compiler.GeneratedCode("ANTLR", "4.7")]
[System.CLSCompliant(false)]
public interface IDynamoDbGrammarListener : IParseTreeListener {
	/// <summary>
	/// Enter a parse tree produced by the <c>projection_</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.projection"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterProjection_([NotNull] DynamoDbGrammarParser.Projection_Context context);
	/// <summary>
	/// Exit a parse tree produced by the <c>projection_</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.projection"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitProjection_([NotNull] DynamoDbGrammarParser.Projection_Context context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="global::DynamoDbGrammarParser.projection"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterProjection([NotNull] DynamoDbGrammarParser.ProjectionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="global::DynamoDbGrammarParser.projection"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitProjection([NotNull] DynamoDbGrammarParser.ProjectionContext context);

	/// <summary>
	/// Enter a parse tree produced by the <c>condition_</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.condition"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterCondition_([NotNull] DynamoDbGrammarParser.Condition_Context context);
	/// <summary>
	/// Exit a parse tree produced by the <c>condition_</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.condition"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitCondition_([NotNull] DynamoDbGrammarParser.Condition_Context context);

	/// <summary>
	/// Enter a parse tree produced by the <c>Or</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.condition"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterOr([NotNull] DynamoDbGrammarParser.OrContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>Or</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.condition"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitOr([NotNull] DynamoDbGrammarParser.OrContext context);

	/// <summary>
	/// Enter a parse tree produced by the <c>Negation</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.condition"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterNegation([NotNull] DynamoDbGrammarParser.NegationContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>Negation</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.condition"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitNegation([NotNull] DynamoDbGrammarParser.NegationContext context);

	/// <summary>
	/// Enter a parse tree produced by the <c>In</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.condition"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterIn([NotNull] DynamoDbGrammarParser.InContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>In</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.condition"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitIn([NotNull] DynamoDbGrammarParser.InContext context);

	/// <summary>
	/// Enter a parse tree produced by the <c>And</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.condition"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterAnd([NotNull] DynamoDbGrammarParser.AndContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>And</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.condition"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitAnd([NotNull] DynamoDbGrammarParser.AndContext context);

	/// <summary>
	/// Enter a parse tree produced by the <c>Between</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.condition"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterBetween([NotNull] DynamoDbGrammarParser.BetweenContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>Between</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.condition"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitBetween([NotNull] DynamoDbGrammarParser.BetweenContext context);

	/// <summary>
	/// Enter a parse tree produced by the <c>FunctionCondition</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.condition"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterFunctionCondition([NotNull] DynamoDbGrammarParser.FunctionConditionContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>FunctionCondition</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.condition"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitFunctionCondition([NotNull] DynamoDbGrammarParser.FunctionConditionContext context);

	/// <summary>
	/// Enter a parse tree produced by the <c>Comparator</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.condition"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterComparator([NotNull] DynamoDbGrammarParser.ComparatorContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>Comparator</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.condition"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitComparator([NotNull] DynamoDbGrammarParser.ComparatorContext context);

	/// <summary>
	/// Enter a parse tree produced by the <c>ConditionGrouping</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.condition"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterConditionGrouping([NotNull] DynamoDbGrammarParser.ConditionGroupingContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>ConditionGrouping</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.condition"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitConditionGrouping([NotNull] DynamoDbGrammarParser.ConditionGroupingContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="global::DynamoDbGrammarParser.comparator_symbol"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterComparator_symbol([NotNull] DynamoDbGrammarParser.Comparator_symbolContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="global::DynamoDbGrammarParser.comparator_symbol"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitComparator_symbol([NotNull] DynamoDbGrammarParser.Comparator_symbolContext context);

	/// <summary>
	/// Enter a parse tree produced by the <c>update_</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.update"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterUpdate_([NotNull] DynamoDbGrammarParser.Update_Context context);
	/// <summary>
	/// Exit a parse tree produced by the <c>update_</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.update"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitUpdate_([NotNull] DynamoDbGrammarParser.Update_Context context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="global::DynamoDbGrammarParser.update"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterUpdate([NotNull] DynamoDbGrammarParser.UpdateContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="global::DynamoDbGrammarParser.update"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitUpdate([NotNull] DynamoDbGrammarParser.UpdateContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="global::DynamoDbGrammarParser.set_section"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSet_section([NotNull] DynamoDbGrammarParser.Set_sectionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="global::DynamoDbGrammarParser.set_section"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSet_section([NotNull] DynamoDbGrammarParser.Set_sectionContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="global::DynamoDbGrammarParser.set_action"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSet_action([NotNull] DynamoDbGrammarParser.Set_actionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="global::DynamoDbGrammarParser.set_action"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSet_action([NotNull] DynamoDbGrammarParser.Set_actionContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="global::DynamoDbGrammarParser.add_section"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterAdd_section([NotNull] DynamoDbGrammarParser.Add_sectionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="global::DynamoDbGrammarParser.add_section"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitAdd_section([NotNull] DynamoDbGrammarParser.Add_sectionContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="global::DynamoDbGrammarParser.add_action"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterAdd_action([NotNull] DynamoDbGrammarParser.Add_actionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="global::DynamoDbGrammarParser.add_action"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitAdd_action([NotNull] DynamoDbGrammarParser.Add_actionContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="global::DynamoDbGrammarParser.delete_section"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterDelete_section([NotNull] DynamoDbGrammarParser.Delete_sectionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="global::DynamoDbGrammarParser.delete_section"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitDelete_section([NotNull] DynamoDbGrammarParser.Delete_sectionContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="global::DynamoDbGrammarParser.delete_action"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterDelete_action([NotNull] DynamoDbGrammarParser.Delete_actionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="global::DynamoDbGrammarParser.delete_action"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitDelete_action([NotNull] DynamoDbGrammarParser.Delete_actionContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="global::DynamoDbGrammarParser.remove_section"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterRemove_section([NotNull] DynamoDbGrammarParser.Remove_sectionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="global::DynamoDbGrammarParser.remove_section"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitRemove_section([NotNull] DynamoDbGrammarParser.Remove_sectionContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="global::DynamoDbGrammarParser.remove_action"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterRemove_action([NotNull] DynamoDbGrammarParser.Remove_actionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="global::DynamoDbGrammarParser.remove_action"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitRemove_action([NotNull] DynamoDbGrammarParser.Remove_actionContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="global::DynamoDbGrammarParser.operandValue"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterOperandValue([NotNull] DynamoDbGrammarParser.OperandValueContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="global::DynamoDbGrammarParser.operandValue"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitOperandValue([NotNull] DynamoDbGrammarParser.OperandValueContext context);

	/// <summary>
	/// Enter a parse tree produced by the <c>arithmeticValue</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.arithmeticValue"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterArithmeticValue([NotNull] DynamoDbGrammarParser.ArithmeticValueContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>arithmeticValue</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.arithmeticValue"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitArithmeticValue([NotNull] DynamoDbGrammarParser.ArithmeticValueContext context);

	/// <summary>
	/// Enter a parse tree produced by the <c>PlusMinus</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.arithmeticValue"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterPlusMinus([NotNull] DynamoDbGrammarParser.PlusMinusContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>PlusMinus</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.arithmeticValue"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitPlusMinus([NotNull] DynamoDbGrammarParser.PlusMinusContext context);

	/// <summary>
	/// Enter a parse tree produced by the <c>ArithmeticParens</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.arithmeticValue"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterArithmeticParens([NotNull] DynamoDbGrammarParser.ArithmeticParensContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>ArithmeticParens</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.arithmeticValue"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitArithmeticParens([NotNull] DynamoDbGrammarParser.ArithmeticParensContext context);

	/// <summary>
	/// Enter a parse tree produced by the <c>PathOperand</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.operand"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterPathOperand([NotNull] DynamoDbGrammarParser.PathOperandContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>PathOperand</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.operand"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitPathOperand([NotNull] DynamoDbGrammarParser.PathOperandContext context);

	/// <summary>
	/// Enter a parse tree produced by the <c>LiteralOperand</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.operand"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterLiteralOperand([NotNull] DynamoDbGrammarParser.LiteralOperandContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>LiteralOperand</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.operand"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitLiteralOperand([NotNull] DynamoDbGrammarParser.LiteralOperandContext context);

	/// <summary>
	/// Enter a parse tree produced by the <c>FunctionOperand</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.operand"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterFunctionOperand([NotNull] DynamoDbGrammarParser.FunctionOperandContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>FunctionOperand</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.operand"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitFunctionOperand([NotNull] DynamoDbGrammarParser.FunctionOperandContext context);

	/// <summary>
	/// Enter a parse tree produced by the <c>ParenOperand</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.operand"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterParenOperand([NotNull] DynamoDbGrammarParser.ParenOperandContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>ParenOperand</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.operand"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitParenOperand([NotNull] DynamoDbGrammarParser.ParenOperandContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="global::DynamoDbGrammarParser.functionCall"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterFunctionCall([NotNull] DynamoDbGrammarParser.FunctionCallContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="global::DynamoDbGrammarParser.functionCall"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitFunctionCall([NotNull] DynamoDbGrammarParser.FunctionCallContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="global::DynamoDbGrammarParser.path"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterPath([NotNull] DynamoDbGrammarParser.PathContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="global::DynamoDbGrammarParser.path"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitPath([NotNull] DynamoDbGrammarParser.PathContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="global::DynamoDbGrammarParser.id"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterId([NotNull] DynamoDbGrammarParser.IdContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="global::DynamoDbGrammarParser.id"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitId([NotNull] DynamoDbGrammarParser.IdContext context);

	/// <summary>
	/// Enter a parse tree produced by the <c>MapAccess</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.pathElement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterMapAccess([NotNull] DynamoDbGrammarParser.MapAccessContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>MapAccess</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.pathElement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitMapAccess([NotNull] DynamoDbGrammarParser.MapAccessContext context);

	/// <summary>
	/// Enter a parse tree produced by the <c>ListAccess</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.pathElement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterListAccess([NotNull] DynamoDbGrammarParser.ListAccessContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>ListAccess</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.pathElement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitListAccess([NotNull] DynamoDbGrammarParser.ListAccessContext context);

	/// <summary>
	/// Enter a parse tree produced by the <c>literalSub</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.substitution"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterLiteralSub([NotNull] DynamoDbGrammarParser.LiteralSubContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>literalSub</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.substitution"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitLiteralSub([NotNull] DynamoDbGrammarParser.LiteralSubContext context);

	/// <summary>
	/// Enter a parse tree produced by the <c>expression_attr_names_sub</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.substitution"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterExpression_attr_names_sub([NotNull] DynamoDbGrammarParser.Expression_attr_names_subContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>expression_attr_names_sub</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.substitution"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitExpression_attr_names_sub([NotNull] DynamoDbGrammarParser.Expression_attr_names_subContext context);

	/// <summary>
	/// Enter a parse tree produced by the <c>expression_attr_values_sub</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.substitution"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterExpression_attr_values_sub([NotNull] DynamoDbGrammarParser.Expression_attr_values_subContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>expression_attr_values_sub</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.substitution"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitExpression_attr_values_sub([NotNull] DynamoDbGrammarParser.Expression_attr_values_subContext context);

	/// <summary>
	/// Enter a parse tree produced by the <c>Unknown</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.substitution"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterUnknown([NotNull] DynamoDbGrammarParser.UnknownContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>Unknown</c>
	/// labeled alternative in <see cref="global::DynamoDbGrammarParser.substitution"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitUnknown([NotNull] DynamoDbGrammarParser.UnknownContext context);
}
