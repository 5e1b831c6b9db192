using Antlr4.Runtime;
using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;
using IToken = Antlr4.Runtime.IToken;

/// <summary>
/// This class provides an empty implementation of <see cref="IDynamoDbGrammarListener"/>,
/// which can be extended to create a listener which only needs to handle a subset
/// of the available methods.
/// </summary>
[System.CodeDom.Compiler.GeneratedCode("ANTLR", "4.7")]
[System.CLSCompliant(false)]
public class DynamoDbGrammarBaseListener : IDynamoDbGrammarListener
{
    /// <summary>
    /// Enter a parse tree produced by <see cref="DynamoDbGrammarParser.projection_"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterProjection_([NotNull] DynamoDbGrammarParser.Projection_Context context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by <see cref="DynamoDbGrammarParser.projection_"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitProjection_([NotNull] DynamoDbGrammarParser.Projection_Context context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by <see cref="DynamoDbGrammarParser.projection"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterProjection([NotNull] DynamoDbGrammarParser.ProjectionContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by <see cref="DynamoDbGrammarParser.projection"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitProjection([NotNull] DynamoDbGrammarParser.ProjectionContext context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by <see cref="DynamoDbGrammarParser.condition_"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterCondition_([NotNull] DynamoDbGrammarParser.Condition_Context context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by <see cref="DynamoDbGrammarParser.condition_"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitCondition_([NotNull] DynamoDbGrammarParser.Condition_Context context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by the <c>Or</c>
    /// labeled alternative in <see cref="DynamoDbGrammarParser.condition"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterOr([NotNull] DynamoDbGrammarParser.OrContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by the <c>Or</c>
    /// labeled alternative in <see cref="DynamoDbGrammarParser.condition"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitOr([NotNull] DynamoDbGrammarParser.OrContext context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by the <c>Negation</c>
    /// labeled alternative in <see cref="DynamoDbGrammarParser.condition"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterNegation([NotNull] DynamoDbGrammarParser.NegationContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by the <c>Negation</c>
    /// labeled alternative in <see cref="DynamoDbGrammarParser.condition"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitNegation([NotNull] DynamoDbGrammarParser.NegationContext context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by the <c>In</c>
    /// labeled alternative in <see cref="DynamoDbGrammarParser.condition"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterIn([NotNull] DynamoDbGrammarParser.InContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by the <c>In</c>
    /// labeled alternative in <see cref="DynamoDbGrammarParser.condition"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitIn([NotNull] DynamoDbGrammarParser.InContext context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by the <c>And</c>
    /// labeled alternative in <see cref="DynamoDbGrammarParser.condition"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterAnd([NotNull] DynamoDbGrammarParser.AndContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by the <c>And</c>
    /// labeled alternative in <see cref="DynamoDbGrammarParser.condition"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitAnd([NotNull] DynamoDbGrammarParser.AndContext context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by the <c>Between</c>
    /// labeled alternative in <see cref="DynamoDbGrammarParser.condition"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterBetween([NotNull] DynamoDbGrammarParser.BetweenContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by the <c>Between</c>
    /// labeled alternative in <see cref="DynamoDbGrammarParser.condition"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitBetween([NotNull] DynamoDbGrammarParser.BetweenContext context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by the <c>FunctionCondition</c>
    /// labeled alternative in <see cref="DynamoDbGrammarParser.condition"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterFunctionCondition([NotNull] DynamoDbGrammarParser.FunctionConditionContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by the <c>FunctionCondition</c>
    /// labeled alternative in <see cref="DynamoDbGrammarParser.condition"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitFunctionCondition([NotNull] DynamoDbGrammarParser.FunctionConditionContext context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by the <c>Comparator</c>
    /// labeled alternative in <see cref="DynamoDbGrammarParser.condition"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterComparator([NotNull] DynamoDbGrammarParser.ComparatorContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by the <c>Comparator</c>
    /// labeled alternative in <see cref="DynamoDbGrammarParser.condition"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitComparator([NotNull] DynamoDbGrammarParser.ComparatorContext context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by the <c>ConditionGrouping</c>
    /// labeled alternative in <see cref="DynamoDbGrammarParser.condition"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterConditionGrouping([NotNull] DynamoDbGrammarParser.ConditionGroupingContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by the <c>ConditionGrouping</c>
    /// labeled alternative in <see cref="DynamoDbGrammarParser.condition"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitConditionGrouping([NotNull] DynamoDbGrammarParser.ConditionGroupingContext context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by <see cref="DynamoDbGrammarParser.comparator_symbol"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterComparator_symbol([NotNull] DynamoDbGrammarParser.Comparator_symbolContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by <see cref="DynamoDbGrammarParser.comparator_symbol"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitComparator_symbol([NotNull] DynamoDbGrammarParser.Comparator_symbolContext context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by <see cref="DynamoDbGrammarParser.update_"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterUpdate_([NotNull] DynamoDbGrammarParser.Update_Context context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by <see cref="DynamoDbGrammarParser.update_"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitUpdate_([NotNull] DynamoDbGrammarParser.Update_Context context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by <see cref="DynamoDbGrammarParser.update"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterUpdate([NotNull] DynamoDbGrammarParser.UpdateContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by <see cref="DynamoDbGrammarParser.update"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitUpdate([NotNull] DynamoDbGrammarParser.UpdateContext context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by <see cref="DynamoDbGrammarParser.set_section"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterSet_section([NotNull] DynamoDbGrammarParser.Set_sectionContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by <see cref="DynamoDbGrammarParser.set_section"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitSet_section([NotNull] DynamoDbGrammarParser.Set_sectionContext context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by <see cref="DynamoDbGrammarParser.set_action"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterSet_action([NotNull] DynamoDbGrammarParser.Set_actionContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by <see cref="DynamoDbGrammarParser.set_action"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitSet_action([NotNull] DynamoDbGrammarParser.Set_actionContext context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by <see cref="DynamoDbGrammarParser.add_section"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterAdd_section([NotNull] DynamoDbGrammarParser.Add_sectionContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by <see cref="DynamoDbGrammarParser.add_section"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitAdd_section([NotNull] DynamoDbGrammarParser.Add_sectionContext context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by <see cref="DynamoDbGrammarParser.add_action"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterAdd_action([NotNull] DynamoDbGrammarParser.Add_actionContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by <see cref="DynamoDbGrammarParser.add_action"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitAdd_action([NotNull] DynamoDbGrammarParser.Add_actionContext context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by <see cref="DynamoDbGrammarParser.delete_section"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterDelete_section([NotNull] DynamoDbGrammarParser.Delete_sectionContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by <see cref="DynamoDbGrammarParser.delete_section"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitDelete_section([NotNull] DynamoDbGrammarParser.Delete_sectionContext context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by <see cref="DynamoDbGrammarParser.delete_action"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterDelete_action([NotNull] DynamoDbGrammarParser.Delete_actionContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by <see cref="DynamoDbGrammarParser.delete_action"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitDelete_action([NotNull] DynamoDbGrammarParser.Delete_actionContext context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by <see cref="DynamoDbGrammarParser.remove_section"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterRemove_section([NotNull] DynamoDbGrammarParser.Remove_sectionContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by <see cref="DynamoDbGrammarParser.remove_section"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitRemove_section([NotNull] DynamoDbGrammarParser.Remove_sectionContext context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by <see cref="DynamoDbGrammarParser.remove_action"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterRemove_action([NotNull] DynamoDbGrammarParser.Remove_actionContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by <see cref="DynamoDbGrammarParser.remove_action"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitRemove_action([NotNull] DynamoDbGrammarParser.Remove_actionContext context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by the <c>OperandValue</c>
    /// labeled alternative in <see cref="DynamoDbGrammarParser.operand"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterOperandValue([NotNull] DynamoDbGrammarParser.OperandValueContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by the <c>OperandValue</c>
    /// labeled alternative in <see cref="DynamoDbGrammarParser.operand"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitOperandValue([NotNull] DynamoDbGrammarParser.OperandValueContext context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by the <c>ArithmeticValue</c>
    /// labeled alternative in <see cref="DynamoDbGrammarParser.operand"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterArithmeticValue([NotNull] DynamoDbGrammarParser.ArithmeticValueContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by the <c>ArithmeticValue</c>
    /// labeled alternative in <see cref="DynamoDbGrammarParser.operand"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitArithmeticValue([NotNull] DynamoDbGrammarParser.ArithmeticValueContext context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by the <c>PlusMinus</c>
    /// labeled alternative in <see cref="DynamoDbGrammarParser.operand"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterPlusMinus([NotNull] DynamoDbGrammarParser.PlusMinusContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by the <c>PlusMinus</c>
    /// labeled alternative in <see cref="DynamoDbGrammarParser.operand"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitPlusMinus([NotNull] DynamoDbGrammarParser.PlusMinusContext context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by the <c>ArithmeticParens</c>
    /// labeled alternative in <see cref="DynamoDbGrammarParser.operand"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterArithmeticParens([NotNull] DynamoDbGrammarParser.ArithmeticParensContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by the <c>ArithmeticParens</c>
    /// labeled alternative in <see cref="DynamoDbGrammarParser.operand"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitArithmeticParens([NotNull] DynamoDbGrammarParser.ArithmeticParensContext context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by the <c>PathOperand</c>
    /// labeled alternative in <see cref="DynamoDbGrammarParser.operand_element"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterPathOperand([NotNull] DynamoDbGrammarParser.PathOperandContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by the <c>PathOperand</c>
    /// labeled alternative in <see cref="DynamoDbGrammarParser.operand_element"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitPathOperand([NotNull] DynamoDbGrammarParser.PathOperandContext context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by the <c>LiteralOperand</c>
    /// labeled alternative in <see cref="DynamoDbGrammarParser.operand_element"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterLiteralOperand([NotNull] DynamoDbGrammarParser.LiteralOperandContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by the <c>LiteralOperand</c>
    /// labeled alternative in <see cref="DynamoDbGrammarParser.operand_element"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitLiteralOperand([NotNull] DynamoDbGrammarParser.LiteralOperandContext context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by the <c>FunctionOperand</c>
    /// labeled alternative in <see cref="DynamoDbGrammarParser.operand_element"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterFunctionOperand([NotNull] DynamoDbGrammarParser.FunctionOperandContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by the <c>FunctionOperand</c>
    /// labeled alternative in <see cref="DynamoDbGrammarParser.operand_element"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitFunctionOperand([NotNull] DynamoDbGrammarParser.FunctionOperandContext context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by the <c>ParenOperand</c>
    /// labeled alternative in <see cref="DynamoDbGrammarParser.operand_element"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterParenOperand([NotNull] DynamoDbGrammarParser.ParenOperandContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by the <c>ParenOperand</c>
    /// labeled alternative in <see cref="DynamoDbGrammarParser.operand_element"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitParenOperand([NotNull] DynamoDbGrammarParser.ParenOperandContext context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by <see cref="DynamoDbGrammarParser.function_call"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterFunctionCall([NotNull] DynamoDbGrammarParser.FunctionCallContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by <see cref="DynamoDbGrammarParser.function_call"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitFunctionCall([NotNull] DynamoDbGrammarParser.FunctionCallContext context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by <see cref="DynamoDbGrammarParser.path"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterPath([NotNull] DynamoDbGrammarParser.PathContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by <see cref="DynamoDbGrammarParser.path"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitPath([NotNull] DynamoDbGrammarParser.PathContext context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by <see cref="DynamoDbGrammarParser.id"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterId([NotNull] DynamoDbGrammarParser.IdContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by <see cref="DynamoDbGrammarParser.id"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitId([NotNull] DynamoDbGrammarParser.IdContext context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by the <c>MapAccess</c>
    /// labeled alternative in <see cref="DynamoDbGrammarParser.noop_path_element"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterMapAccess([NotNull] DynamoDbGrammarParser.MapAccessContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by the <c>MapAccess</c>
    /// labeled alternative in <see cref="DynamoDbGrammarParser.noop_path_element"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitMapAccess([NotNull] DynamoDbGrammarParser.MapAccessContext context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by the <c>ListAccess</c>
    /// labeled alternative in <see cref="DynamoDbGrammarParser.noop_path_element"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterListAccess([NotNull] DynamoDbGrammarParser.ListAccessContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by the <c>ListAccess</c>
    /// labeled alternative in <see cref="DynamoDbGrammarParser.noop_path_element"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitListAccess([NotNull] DynamoDbGrammarParser.ListAccessContext context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by <see cref="DynamoDbGrammarParser.literal_sub"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterLiteralSub([NotNull] DynamoDbGrammarParser.LiteralSubContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by <see cref="DynamoDbGrammarParser.literal_sub"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitLiteralSub([NotNull] DynamoDbGrammarParser.LiteralSubContext context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by <see cref="DynamoDbGrammarParser.expression_attr_names_sub"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterExpression_attr_names_sub([NotNull] DynamoDbGrammarParser.Expression_attr_names_subContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by <see cref="DynamoDbGrammarParser.expression_attr_names_sub"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitExpression_attr_names_sub([NotNull] DynamoDbGrammarParser.Expression_attr_names_subContext context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by <see cref="DynamoDbGrammarParser.expression_attr_values_sub"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterExpression_attr_values_sub([NotNull] DynamoDbGrammarParser.Expression_attr_values_subContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by <see cref="DynamoDbGrammarParser.expression_attr_values_sub"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitExpression_attr_values_sub([NotNull] DynamoDbGrammarParser.Expression_attr_values_subContext context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by <see cref="DynamoDbGrammarParser.unknown"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterUnknown([NotNull] DynamoDbGrammarParser.UnknownContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by <see cref="DynamoDbGrammarParser.unknown"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitUnknown([NotNull] DynamoDbGrammarParser.UnknownContext context)
    {
    }

    /// <inheritdoc/>
    /// <remarks>The default implementation does nothing.</remarks>
    public virtual void EnterEveryRule([NotNull] ParserRuleContext context) { }
    /// <inheritdoc/>
    /// <remarks>The default implementation does nothing.</remarks>
    public virtual void ExitEveryRule([NotNull] ParserRuleContext context) { }
    /// <inheritdoc/>
    /// <remarks>The default implementation does nothing.</remarks>
    public virtual void VisitTerminal([NotNull] ITerminalNode node) { }
    /// <inheritdoc/>
    /// <remarks>The default implementation does nothing.</remarks>
    public virtual void VisitErrorNode([NotNull] IErrorNode node) { }
}
