/*
 * Projection, condition (also key condition and filter) and update expressions. The C# lexer and
 * parser beside it are generated from this file with ANTLR 4.7.2:
 *     antlr4 -Dlanguage=CSharp -listener DynamoDbGrammar.g4
 * IDynamoDbGrammarListener.cs and DynamoDbGrammarBaseListener.cs are kept as they are; the
 * listener files that the tool writes beside them are not used.
 */
grammar DynamoDbGrammar;

projection_
    : projection EOF
    ;

projection
    : path (',' path)*
    ;

condition_
    : condition EOF
    ;

condition
    : operand comparator_symbol operand                       # Comparator
    | operand IN '(' operand (',' operand)* ')'               # In
    | operand BETWEEN operand AND operand                     # Between
    | functionCall                                            # FunctionCondition
    | '(' condition ')'                                       # ConditionGrouping
    | NOT condition                                           # Negation
    | condition AND condition                                 # And
    | condition OR condition                                  # Or
    ;

comparator_symbol
    : '=' | '<>' | '<' | '<=' | '>' | '>='
    ;

update_
    : update EOF
    ;

update
    : (set_section | add_section | delete_section | remove_section)+
    ;

set_section
    : SET set_action (',' set_action)*
    ;

set_action
    : path '=' operandValue
    ;

add_section
    : ADD add_action (',' add_action)*
    ;

add_action
    : path literalSub
    ;

delete_section
    : DELETE delete_action (',' delete_action)*
    ;

delete_action
    : path literalSub
    ;

remove_section
    : REMOVE remove_action (',' remove_action)*
    ;

remove_action
    : path
    ;

operandValue
    : arithmetic
    ;

arithmetic
    : arithmetic op=('+' | '-') arithmetic                    # PlusMinus
    | '(' arithmetic ')'                                      # ArithmeticParens
    | operand                                                 # ArithmeticValue
    ;

operand
    : path                                                    # PathOperand
    | literalSub                                              # LiteralOperand
    | functionCall                                            # FunctionOperand
    | '(' operand ')'                                         # ParenOperand
    ;

functionCall
    : ID '(' operand (',' operand)* ')'
    ;

path
    : id pathElement*
    ;

id
    : ID
    | expression_attr_names_sub
    ;

pathElement
    : '.' id                                                  # MapAccess
    | '[' INDEX ']'                                           # ListAccess
    ;

literalSub
    : expression_attr_values_sub
    ;

expression_attr_names_sub
    : ATTRIBUTE_NAME_SUB
    ;

expression_attr_values_sub
    : ATTRIBUTE_VALUE_SUB
    ;

// Any character the other tokens do not take becomes UNKNOWN, which no expression rule accepts,
// so it fails as a syntax error instead of being dropped by the lexer.
unknown
    : UNKNOWN
    ;

AND : [aA] [nN] [dD] ;
OR : [oO] [rR] ;
NOT : [nN] [oO] [tT] ;
IN : [iI] [nN] ;
BETWEEN : [bB] [eE] [tT] [wW] [eE] [eE] [nN] ;
SET : [sS] [eE] [tT] ;
ADD : [aA] [dD] [dD] ;
DELETE : [dD] [eE] [lL] [eE] [tT] [eE] ;
REMOVE : [rR] [eE] [mM] [oO] [vV] [eE] ;

ID : [a-zA-Z_] [a-zA-Z0-9_]* ;
INDEX : [0-9]+ ;
ATTRIBUTE_NAME_SUB : '#' [a-zA-Z0-9_]+ ;
ATTRIBUTE_VALUE_SUB : ':' [a-zA-Z0-9_]+ ;

WS : [ \t\r\n]+ -> skip ;
UNKNOWN : . ;
