/*
 * Compiles narrow statement shapes from the syntax tree into small typed trees and runs them
 * directly. These shapes are for-loops on BigInteger or unsigned 64-bit values whose parts are
 * only comparisons, assignments and arithmetic, and fixed-name draw and simulation calls turned
 * into opcoded actions. Each builder returns false at the first node kind, operator, value or type
 * it cannot handle. The unsigned loop works on ulong copies and writes them back only after
 * finishing, while the BigInteger loop writes slots as it goes. PrepareFastFpsIntegerSlots fills
 * Int32 mirrors on slots that CommitFastFpsIntegerSlots later copies back, and scopes, slots and
 * argument lists are pooled for reuse.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Numerics;
using System.Windows.Forms;

internal static partial class RalnoTorVmRuntime {
    private sealed partial class CbVm {
        /// <summary>
        /// Maps a call node to an FPS action by its exact name and child count. A wrong count, or
        /// any argument that does not build as a fast integer expression, yields false and a null
        /// action. Opcodes run 1..14, and swap_buffers and swap_buffers_fast both map to 2. For
        /// draw_text the five children must have a string literal at index 2, which travels as
        /// Text, while children 0, 1, 3 and 4 become the four integer arguments.
        /// </summary>
        private bool TryBuildFastFpsCall(CbNode node, CbScope scope, out FastFpsAction action) {
            action = null;
            // Shared by every branch; a failed TryBuildFastFpsArguments leaves it null before the
            // next name is tested.
            FastIntegerExpression[] args;
            string name = node.Text;
            if (name == "handle_events" && node.Children.Count == 0) action = FastFpsCall(1, null, null);
            else if ((name == "swap_buffers" || name == "swap_buffers_fast") && node.Children.Count == 0) action = FastFpsCall(2, null, null);
            else if (name == "draw_rect" && TryBuildFastFpsArguments(node, scope, 5, out args)) action = FastFpsCall(3, args, null);
            else if (name == "draw_line" && TryBuildFastFpsArguments(node, scope, 6, out args)) action = FastFpsCall(4, args, null);
            else if (name == "draw_circle" && TryBuildFastFpsArguments(node, scope, 4, out args)) action = FastFpsCall(5, args, null);
            else if (name == "draw_text" && node.Children.Count == 5 && node.Children[2].Kind == CbNodeKind.Literal && node.Children[2].Extra == "string" && TryBuildFastFpsArguments(node, scope, new int[] { 0, 1, 3, 4 }, out args)) action = FastFpsCall(6, args, node.Children[2].Text);
            else if (name == "CB-Render.grid" && TryBuildFastFpsArguments(node, scope, 7, out args)) action = FastFpsCall(7, args, null);
            else if (name == "CB-Render.starfield" && TryBuildFastFpsArguments(node, scope, 3, out args)) action = FastFpsCall(8, args, null);
            else if (name == "CB-Render.particles" && TryBuildFastFpsArguments(node, scope, 4, out args)) action = FastFpsCall(9, args, null);
            else if (name == "CB-Render.cube" && TryBuildFastFpsArguments(node, scope, 6, out args)) action = FastFpsCall(10, args, null);
            else if (name == "CB-Render.cube_field" && TryBuildFastFpsArguments(node, scope, 3, out args)) action = FastFpsCall(11, args, null);
            else if (name == "CB-Physics.swarm" && TryBuildFastFpsArguments(node, scope, 3, out args)) action = FastFpsCall(12, args, null);
            else if (name == "CB-Render.rect_field" && TryBuildFastFpsArguments(node, scope, 4, out args)) action = FastFpsCall(13, args, null);
            else if (name == "CB-Render.tilemap" && TryBuildFastFpsArguments(node, scope, 8, out args)) action = FastFpsCall(14, args, null);
            // A null action here means no name and argument shape matched.
            return action != null;
        }

        /// <summary>
        /// Captures ui and profile.Uncapped when the action is built, so the action keeps those
        /// values even if the fields are reassigned later.
        /// </summary>
        private FastFpsAction FastFpsCall(byte opcode, FastIntegerExpression[] args, string text) {
            return new FastFpsCallAction { Ui = ui, Opcode = opcode, Args = args, Text = text, Uncapped = profile.Uncapped };
        }

        /// <summary>
        /// Requires exactly count children and builds the identity index list. For count 3 the
        /// indexes are {0, 1, 2}, so child i becomes argument i.
        /// </summary>
        private bool TryBuildFastFpsArguments(CbNode node, CbScope scope, int count, out FastIntegerExpression[] args) {
            if (node.Children.Count != count) { args = null; return false; }
            int[] indexes = new int[count];
            for (int i = 0; i < count; i++) indexes[i] = i;
            return TryBuildFastFpsArguments(node, scope, indexes, out args);
        }

        /// <summary>
        /// Does not check the child count itself, so callers must pass only indexes below it, as
        /// draw_text does after checking for five children. At the first child that cannot be
        /// built, args is reset to null and the remaining children are not tried.
        /// </summary>
        private bool TryBuildFastFpsArguments(CbNode node, CbScope scope, int[] indexes, out FastIntegerExpression[] args) {
            args = new FastIntegerExpression[indexes.Length];
            for (int i = 0; i < indexes.Length; i++) {
                if (!TryBuildFastIntegerExpression(node.Children[indexes[i]], scope, out args[i])) { args = null; return false; }
            }
            return true;
        }

        /// <summary>
        /// Gives an arbitrary delegate the FastFpsAction type by wrapping it.
        /// </summary>
        private static FastFpsAction FastFpsWork(Action work) {
            return new FastFpsDelegateAction { Work = work };
        }

        /// <summary>
        /// Collects the update target plus every assignment and nested loop target in the actions,
        /// and gives each one an integer CbValue of its own. For values that fit in Int32 it then
        /// enables the Int32 mirror, with bounds taken from the slot's declared type. Slots whose
        /// value falls outside Int32 still get the fresh value but do not have the mirror enabled
        /// here.
        /// </summary>
        private static HashSet<CbSlot> PrepareFastFpsIntegerSlots(FastIntegerAssignment update, List<FastFpsAction> actions) {
            HashSet<CbSlot> slots = new HashSet<CbSlot>();
            slots.Add(update.Target);
            CollectFastFpsIntegerSlots(actions, slots);
            foreach (CbSlot slot in slots) {
                BigInteger value = AsInteger(slot.Value);
                // The slot gets its own CbValue, so the in-place writes below never change a
                // literal's cached value that the slot was holding.
                slot.Value = CbValue.FromInteger(value);
                if (value < int.MinValue || value > int.MaxValue) continue;
                // Bounds start at the full Int32 range and only narrow. A declared range wider
                // than Int32 is clamped, so a type ranged 0..2^64-1 gives min 0 and max
                // int.MaxValue, while a type ranged 0..255 gives 0 and 255. "var", untyped slots
                // and types missing from IntegerRanges keep the full Int32 range.
                int min = int.MinValue, max = int.MaxValue;
                BigInteger[] range;
                if (!string.IsNullOrEmpty(slot.Type) && slot.Type != "var" && IntegerRanges.TryGetValue(slot.Type, out range)) {
                    if (range[0] > min) min = range[0] > int.MaxValue ? int.MaxValue : (int)range[0];
                    if (range[1] < max) max = range[1] < int.MinValue ? int.MinValue : (int)range[1];
                }
                // The range check above guarantees the value fits Int32, so this cast loses no
                // bits.
                slot.FastInt32Value = (int)value;
                slot.FastInt32Min = min;
                slot.FastInt32Max = max;
                slot.FastInt32Enabled = true;
            }
            return slots;
        }

        /// <summary>
        /// Copies each enabled Int32 mirror back into the slot's CbValue, writing in place when it
        /// already holds an integer, and then turns the mirror off. A second call therefore writes
        /// nothing. A null set is ignored.
        /// </summary>
        private static void CommitFastFpsIntegerSlots(HashSet<CbSlot> slots) {
            if (slots == null) return;
            foreach (CbSlot slot in slots) {
                if (!slot.FastInt32Enabled) continue;
                if (slot.Value != null && slot.Value.Kind == CbValueKind.Integer) slot.Value.Integer = slot.FastInt32Value;
                else slot.Value = new CbValue { Kind = CbValueKind.Integer, Integer = slot.FastInt32Value };
                slot.FastInt32Enabled = false;
            }
        }

        /// <summary>
        /// Walks the action list recursively. Assignments add their target, and for-actions add
        /// their initializer and update targets and then the slots of their body. Other action
        /// kinds contribute nothing, and duplicate slots collapse in the set.
        /// </summary>
        private static void CollectFastFpsIntegerSlots(List<FastFpsAction> actions, HashSet<CbSlot> slots) {
            for (int i = 0; i < actions.Count; i++) {
                FastFpsAssignmentAction assignment = actions[i] as FastFpsAssignmentAction;
                if (assignment != null) {
                    slots.Add(assignment.Assignment.Target);
                    continue;
                }
                FastFpsForAction loop = actions[i] as FastFpsForAction;
                if (loop != null) {
                    slots.Add(loop.Initialize.Target);
                    slots.Add(loop.Update.Target);
                    CollectFastFpsIntegerSlots(loop.Body, slots);
                }
            }
        }

        /// <summary>
        /// "var" counts as an integer type without any range entry. Any other type must be a key of
        /// IntegerRanges, and null or empty is rejected.
        /// </summary>
        private static bool IsFastIntegerType(string type) {
            return type == "var" || (!string.IsNullOrEmpty(type) && IntegerRanges.ContainsKey(type));
        }

        /// <summary>
        /// Screen coordinates and sizes are accepted in -1000000..1000000 inclusive.
        /// </summary>
        private static int FastScreenInt(FastIntegerExpression value, string label) {
            return FastBoundedInt(value, label, -1000000, 1000000);
        }

        /// <summary>
        /// Colors must fit 24 bits, 0..0xFFFFFF. The label gains " color", so label "fill" fails
        /// with "fill color must be 0..16777215."
        /// </summary>
        private static int FastRgb(FastIntegerExpression value, string label) {
            return FastBoundedInt(value, label + " color", 0, 0xFFFFFF);
        }

        /// <summary>
        /// Tries the Int32 evaluation first and falls back to full BigInteger evaluation when that
        /// yields nothing. Both paths apply the same inclusive bounds and message. The final cast
        /// cannot overflow because min and max are themselves Int32 values.
        /// </summary>
        private static int FastBoundedInt(FastIntegerExpression value, string label, int min, int max) {
            int fast;
            if (value.TryEvaluateInt32(out fast)) {
                if (fast >= min && fast <= max) return fast;
                throw new CbVmRuntimeException(label + " must be " + min.ToString(CultureInfo.InvariantCulture) + ".." + max.ToString(CultureInfo.InvariantCulture) + ".");
            }
            BigInteger number = value.Evaluate();
            if (number < min || number > max) throw new CbVmRuntimeException(label + " must be " + min.ToString(CultureInfo.InvariantCulture) + ".." + max.ToString(CultureInfo.InvariantCulture) + ".");
            return (int)number;
        }

        /// <summary>
        /// Runs a for-loop on unsigned 64-bit copies of its variables, reading children 1, 2 and 3
        /// as condition, update and body. It returns false if any part uses a non-assignment
        /// statement, an unsupported operator, a value outside 0..ulong.MaxValue, or a variable
        /// whose type has no non-negative upper bound.
        /// </summary>
        private bool TryExecuteFastUInt64For(CbNode node, CbScope scope) {
            // Holds one FastUInt64Slot per CbSlot, shared by every expression in the loop that
            // names that variable.
            Dictionary<CbSlot, FastUInt64Slot> slots = new Dictionary<CbSlot, FastUInt64Slot>();
            FastUInt64Condition condition;
            FastUInt64Assignment update;
            List<FastUInt64Assignment> body;
            if (!TryBuildFastUInt64Condition(node.Children[1], scope, slots, out condition) ||
                !TryBuildFastUInt64Assignment(node.Children[2], scope, slots, out update) ||
                !TryBuildFastUInt64Body(node.Children[3], scope, slots, out body)) return false;
            // Only targets of the update and body assignments are written back. Variables that are
            // only read keep their CbSlot value untouched.
            HashSet<FastUInt64Slot> changed = new HashSet<FastUInt64Slot>();
            changed.Add(update.Target);
            for (int i = 0; i < body.Count; i++) changed.Add(body[i].Target);
            try {
                // Counts passes through the body. For a limit of 1000, the 1001st passing
                // condition throws whatever LoopLimitExceeded returns before the body runs.
                long guard = 0;
                for (; condition.Evaluate(); update.Execute()) {
                    if (++guard > loopIterationLimit) throw LoopLimitExceeded();
                    for (int i = 0; i < body.Count; i++) body[i].Execute();
                }
            } catch (OverflowException) {
                return false;
            }
            // Each changed slot receives a new CbValue rather than an in-place write, converting
            // the ulong result back to BigInteger.
            foreach (FastUInt64Slot slot in changed) {
                slot.Target.Value = new CbValue { Kind = CbValueKind.Integer, Integer = new BigInteger(slot.Value) };
            }
            return true;
        }

        /// <summary>
        /// A block body must consist only of assignment statements, and a non-block body is treated
        /// as one such statement. An empty block yields an empty list and succeeds.
        /// </summary>
        private bool TryBuildFastUInt64Body(CbNode node, CbScope scope, Dictionary<CbSlot, FastUInt64Slot> slots, out List<FastUInt64Assignment> body) {
            body = new List<FastUInt64Assignment>();
            if (node.Kind == CbNodeKind.Block) {
                for (int i = 0; i < node.Children.Count; i++) {
                    FastUInt64Assignment item;
                    if (!TryBuildFastUInt64StatementAssignment(node.Children[i], scope, slots, out item)) return false;
                    body.Add(item);
                }
                return true;
            }
            FastUInt64Assignment single;
            if (!TryBuildFastUInt64StatementAssignment(node, scope, slots, out single)) return false;
            body.Add(single);
            return true;
        }

        /// <summary>
        /// Accepts only an expression statement that wraps exactly one assignment.
        /// </summary>
        private bool TryBuildFastUInt64StatementAssignment(CbNode node, CbScope scope, Dictionary<CbSlot, FastUInt64Slot> slots, out FastUInt64Assignment assignment) {
            assignment = null;
            return node.Kind == CbNodeKind.ExpressionStatement && node.Children.Count == 1 && TryBuildFastUInt64Assignment(node.Children[0], scope, slots, out assignment);
        }

        /// <summary>
        /// The left side must be a plain variable. A compound operator is rewritten as target op
        /// value, taking the operator from Extra if set and otherwise from Text minus its last
        /// character. "x -= 3" becomes Kind 4 with code 2, Left reading x and Right the literal 3.
        /// </summary>
        private bool TryBuildFastUInt64Assignment(CbNode node, CbScope scope, Dictionary<CbSlot, FastUInt64Slot> slots, out FastUInt64Assignment assignment) {
            assignment = null;
            if (node.Kind != CbNodeKind.Assign || node.Children.Count != 2 || node.Children[0].Kind != CbNodeKind.Variable) return false;
            FastUInt64Slot target;
            if (!TryGetFastUInt64Slot(FindSlot(scope, node.Children[0]), slots, out target)) return false;
            FastUInt64Expression value;
            if (!TryBuildFastUInt64Expression(node.Children[1], scope, slots, out value)) return false;
            if (node.Text != "=") {
                // For "<<=" the stripped text is "<<", which FastArithmeticCode maps to 9.
                string operation = !string.IsNullOrEmpty(node.Extra) ? node.Extra : node.Text.Substring(0, node.Text.Length - 1);
                value = new FastUInt64Expression { Kind = 4, OperationCode = FastArithmeticCode(operation), Left = new FastUInt64Expression { Kind = 2, Slot = target }, Right = value };
            }
            assignment = new FastUInt64Assignment { Target = target, Value = value };
            return true;
        }

        /// <summary>
        /// Only the six comparison operators qualify, and both operands must build as unsigned
        /// expressions. The operator is stored as its FastConditionCode, from 1 for "&lt;" to 6 for
        /// "!=".
        /// </summary>
        private bool TryBuildFastUInt64Condition(CbNode node, CbScope scope, Dictionary<CbSlot, FastUInt64Slot> slots, out FastUInt64Condition condition) {
            condition = null;
            if (node.Kind != CbNodeKind.Binary || node.Text != "<" && node.Text != ">" && node.Text != "<=" && node.Text != ">=" && node.Text != "==" && node.Text != "!=") return false;
            FastUInt64Expression left, right;
            if (!TryBuildFastUInt64Expression(node.Children[0], scope, slots, out left) || !TryBuildFastUInt64Expression(node.Children[1], scope, slots, out right)) return false;
            condition = new FastUInt64Condition { OperationCode = FastConditionCode(node.Text), Left = left, Right = right };
            return true;
        }

        /// <summary>
        /// Node kinds map to Kind 1 for a literal, 2 for a variable, 3 for unary and 4 for binary.
        /// Literals must be integers in 0..ulong.MaxValue, and unary "-" and "~" are not accepted.
        /// </summary>
        private bool TryBuildFastUInt64Expression(CbNode node, CbScope scope, Dictionary<CbSlot, FastUInt64Slot> slots, out FastUInt64Expression expression) {
            expression = null;
            if (node.Kind == CbNodeKind.Literal) {
                CbValue value = EvaluateLiteral(node);
                if (value.Kind != CbValueKind.Integer || value.Integer < BigInteger.Zero || value.Integer > ulong.MaxValue) return false;
                expression = new FastUInt64Expression { Kind = 1, Literal = (ulong)value.Integer };
                return true;
            }
            if (node.Kind == CbNodeKind.Variable) {
                FastUInt64Slot value;
                if (!TryGetFastUInt64Slot(FindSlot(scope, node), slots, out value)) return false;
                expression = new FastUInt64Expression { Kind = 2, Slot = value };
                return true;
            }
            if (node.Kind == CbNodeKind.Unary && node.Text == "+") {
                FastUInt64Expression operand;
                if (!TryBuildFastUInt64Expression(node.Children[0], scope, slots, out operand)) return false;
                // Unary plus is stored with OperationCode 1 directly, the same code "+" gets from
                // FastArithmeticCode.
                expression = new FastUInt64Expression { Kind = 3, OperationCode = 1, Left = operand };
                return true;
            }
            if (node.Kind == CbNodeKind.Binary && (node.Text == "+" || node.Text == "-" || node.Text == "*" || node.Text == "/" || node.Text == "%" || node.Text == "&" || node.Text == "|" || node.Text == "^" || node.Text == "<<" || node.Text == ">>")) {
                FastUInt64Expression left, right;
                if (!TryBuildFastUInt64Expression(node.Children[0], scope, slots, out left) || !TryBuildFastUInt64Expression(node.Children[1], scope, slots, out right)) return false;
                expression = new FastUInt64Expression { Kind = 4, OperationCode = FastArithmeticCode(node.Text), Left = left, Right = right };
                return true;
            }
            return false;
        }

        /// <summary>
        /// The target's current value must be an integer in 0..ulong.MaxValue. A CbSlot that is
        /// already wrapped returns its existing wrapper, so repeated uses share one. Maximum is the
        /// type's upper bound when that is below ulong.MaxValue, for example 255 for a 0..255 type.
        /// "var" and untyped slots get ulong.MaxValue, and an unknown type or a negative upper
        /// bound fails.
        /// </summary>
        private static bool TryGetFastUInt64Slot(CbSlot target, Dictionary<CbSlot, FastUInt64Slot> slots, out FastUInt64Slot slot) {
            slot = null;
            if (target == null || target.Value == null || target.Value.Kind != CbValueKind.Integer || target.Value.Integer < BigInteger.Zero || target.Value.Integer > ulong.MaxValue) return false;
            if (slots.TryGetValue(target, out slot)) return true;
            ulong maximum = ulong.MaxValue;
            if (!string.IsNullOrEmpty(target.Type) && target.Type != "var") {
                BigInteger[] range;
                if (!IntegerRanges.TryGetValue(target.Type, out range) || range[1] < BigInteger.Zero) return false;
                if (range[1] < ulong.MaxValue) maximum = (ulong)range[1];
            }
            slot = new FastUInt64Slot { Target = target, Value = (ulong)target.Value.Integer, Maximum = maximum };
            slots[target] = slot;
            return true;
        }

        /// <summary>
        /// Runs a for-loop directly on the CbSlots with BigInteger expression trees, reading
        /// children 1, 2 and 3 as condition, update and body. If any part does not build, the
        /// method returns false before any slot is changed.
        /// </summary>
        private bool TryExecuteFastIntegerFor(CbNode node, CbScope scope) {
            FastIntegerCondition condition;
            FastIntegerAssignment update;
            List<FastIntegerAssignment> body;
            if (!TryBuildFastCondition(node.Children[1], scope, out condition) || !TryBuildFastAssignment(node.Children[2], scope, out update) || !TryBuildFastBody(node.Children[3], scope, out body)) return false;
            long guard = 0;
            HashSet<CbSlot> changed = new HashSet<CbSlot>();
            for (int i = 0; i < body.Count; i++) changed.Add(body[i].Target);
            changed.Add(update.Target);
            // Each written slot gets a fresh integer CbValue before the loop. In-place changes to
            // a slot's CbValue, like those AssignFastInteger makes, then cannot reach a CbValue
            // object held elsewhere.
            foreach (CbSlot slot in changed) slot.Value = new CbValue { Kind = CbValueKind.Integer, Integer = AsInteger(slot.Value) };
            // Slots change as the loop runs, so if anything throws part way, they keep the values
            // written up to that point.
            for (; condition.Evaluate(); update.Execute()) {
                if (++guard > loopIterationLimit) throw LoopLimitExceeded();
                for (int i = 0; i < body.Count; i++) body[i].Execute();
            }
            return true;
        }

        /// <summary>
        /// Follows the same shape rules as the unsigned body builder but produces BigInteger
        /// assignments.
        /// </summary>
        private bool TryBuildFastBody(CbNode node, CbScope scope, out List<FastIntegerAssignment> body) {
            body = new List<FastIntegerAssignment>();
            if (node.Kind == CbNodeKind.Block) {
                for (int i = 0; i < node.Children.Count; i++) {
                    FastIntegerAssignment item;
                    if (!TryBuildFastStatementAssignment(node.Children[i], scope, out item)) return false;
                    body.Add(item);
                }
                return true;
            }
            FastIntegerAssignment single;
            if (!TryBuildFastStatementAssignment(node, scope, out single)) return false;
            body.Add(single);
            return true;
        }

        private bool TryBuildFastStatementAssignment(CbNode node, CbScope scope, out FastIntegerAssignment assignment) {
            assignment = null;
            return node.Kind == CbNodeKind.ExpressionStatement && node.Children.Count == 1 && TryBuildFastAssignment(node.Children[0], scope, out assignment);
        }

        /// <summary>
        /// Unlike the unsigned builder, the target only needs to hold an integer, with no range
        /// check here. The operator derived for a compound assignment is stored back into
        /// node.Extra, so later builds of the same node read it from there instead of stripping
        /// Text again.
        /// </summary>
        private bool TryBuildFastAssignment(CbNode node, CbScope scope, out FastIntegerAssignment assignment) {
            assignment = null;
            if (node.Kind != CbNodeKind.Assign || node.Children.Count != 2 || node.Children[0].Kind != CbNodeKind.Variable) return false;
            CbSlot target = FindSlot(scope, node.Children[0]);
            if (target == null || target.Value == null || target.Value.Kind != CbValueKind.Integer) return false;
            FastIntegerExpression value;
            if (!TryBuildFastIntegerExpression(node.Children[1], scope, out value)) return false;
            if (node.Text != "=") {
                string operation = !string.IsNullOrEmpty(node.Extra) ? node.Extra : node.Text.Substring(0, node.Text.Length - 1);
                node.Extra = operation;
                value = new FastIntegerExpression { Kind = 4, Operation = operation, OperationCode = FastArithmeticCode(operation), Left = new FastIntegerExpression { Kind = 2, Slot = target }, Right = value };
            }
            assignment = new FastIntegerAssignment { Target = target, Value = value };
            return true;
        }

        /// <summary>
        /// Keeps both the operator text and its numeric code on the condition.
        /// </summary>
        private bool TryBuildFastCondition(CbNode node, CbScope scope, out FastIntegerCondition condition) {
            condition = null;
            if (node.Kind != CbNodeKind.Binary || node.Text != "<" && node.Text != ">" && node.Text != "<=" && node.Text != ">=" && node.Text != "==" && node.Text != "!=") return false;
            FastIntegerExpression left, right;
            if (!TryBuildFastIntegerExpression(node.Children[0], scope, out left) || !TryBuildFastIntegerExpression(node.Children[1], scope, out right)) return false;
            condition = new FastIntegerCondition { Operation = node.Text, OperationCode = FastConditionCode(node.Text), Left = left, Right = right };
            return true;
        }

        /// <summary>
        /// Kinds 1..5 cover literal, variable, unary, binary and ternary. Any integer literal is
        /// accepted, and when it fits Int32 it is also cached with HasInt32Literal set. For
        /// example, 7 gives Int32Literal 7, while 2^40 gives HasInt32Literal false and Int32Literal
        /// 0.
        /// </summary>
        private bool TryBuildFastIntegerExpression(CbNode node, CbScope scope, out FastIntegerExpression expression) {
            expression = null;
            if (node.Kind == CbNodeKind.Literal) {
                CbValue value = EvaluateLiteral(node);
                if (value.Kind != CbValueKind.Integer) return false;
                bool hasInt32Literal = value.Integer >= int.MinValue && value.Integer <= int.MaxValue;
                expression = new FastIntegerExpression { Kind = 1, Literal = value.Integer, HasInt32Literal = hasInt32Literal, Int32Literal = hasInt32Literal ? (int)value.Integer : 0 };
                return true;
            }
            if (node.Kind == CbNodeKind.Variable) {
                CbSlot slot = FindSlot(scope, node);
                if (slot == null || slot.Value == null || slot.Value.Kind != CbValueKind.Integer) return false;
                expression = new FastIntegerExpression { Kind = 2, Slot = slot };
                return true;
            }
            if (node.Kind == CbNodeKind.Unary && (node.Text == "+" || node.Text == "-" || node.Text == "~")) {
                FastIntegerExpression operand;
                if (!TryBuildFastIntegerExpression(node.Children[0], scope, out operand)) return false;
                expression = new FastIntegerExpression { Kind = 3, Operation = node.Text, OperationCode = FastArithmeticCode(node.Text), Left = operand };
                return true;
            }
            if (node.Kind == CbNodeKind.Binary && (node.Text == "+" || node.Text == "-" || node.Text == "*" || node.Text == "/" || node.Text == "%" || node.Text == "&" || node.Text == "|" || node.Text == "^" || node.Text == "<<" || node.Text == ">>")) {
                FastIntegerExpression left, right;
                if (!TryBuildFastIntegerExpression(node.Children[0], scope, out left) || !TryBuildFastIntegerExpression(node.Children[1], scope, out right)) return false;
                expression = new FastIntegerExpression { Kind = 4, Operation = node.Text, OperationCode = FastArithmeticCode(node.Text), Left = left, Right = right };
                return true;
            }
            // The ternary's condition must itself be a comparison between integer expressions,
            // built by TryBuildFastCondition.
            if (node.Kind == CbNodeKind.Ternary) {
                FastIntegerCondition condition;
                FastIntegerExpression left, right;
                if (!TryBuildFastCondition(node.Children[0], scope, out condition) || !TryBuildFastIntegerExpression(node.Children[1], scope, out left) || !TryBuildFastIntegerExpression(node.Children[2], scope, out right)) return false;
                expression = new FastIntegerExpression { Kind = 5, Condition = condition, Left = left, Right = right };
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks the 256-bit runtime range first and then the declared type's range. "var" and
        /// untyped slots skip the type check, and any other type missing from IntegerRanges throws.
        /// For a type ranged 0..255, assigning 256 throws "&lt;type&gt; overflow: value is outside
        /// 0..255." The value is written in place when the slot already holds an integer CbValue.
        /// </summary>
        private static void AssignFastInteger(CbSlot slot, BigInteger value) {
            value = CheckedInteger(value);
            if (!string.IsNullOrEmpty(slot.Type) && slot.Type != "var") {
                BigInteger[] range;
                if (!IntegerRanges.TryGetValue(slot.Type, out range)) throw new CbVmRuntimeException("Expected integer variable type.");
                if (value < range[0] || value > range[1]) throw new CbVmRuntimeException(slot.Type + " overflow: value is outside " + range[0].ToString(CultureInfo.InvariantCulture) + ".." + range[1].ToString(CultureInfo.InvariantCulture) + ".");
            }
            if (slot.Value != null && slot.Value.Kind == CbValueKind.Integer) slot.Value.Integer = value; else slot.Value = new CbValue { Kind = CbValueKind.Integer, Integer = value };
        }

        /// <summary>
        /// The allowed span runs from MinSigned256 to MaxUnsigned256 inclusive.
        /// </summary>
        private static BigInteger CheckedInteger(BigInteger value) {
            if (value < MinSigned256 || value > MaxUnsigned256) throw new CbVmRuntimeException("256-bit overflow: result is outside the runtime numeric range.");
            return value;
        }

        /// <summary>
        /// Zero passes; only negative values throw.
        /// </summary>
        private static BigInteger RequireFastUnsigned(BigInteger value) {
            if (value < BigInteger.Zero) throw new CbVmRuntimeException("Expected unsigned integer value.");
            return value;
        }

        /// <summary>
        /// Shift counts 0..255 inclusive are allowed, so a count of 256 throws.
        /// </summary>
        private static int FastShift(BigInteger value) {
            if (value < 0 || value > 255) throw new CbVmRuntimeException("Shift count must be 0..255.");
            return (int)value;
        }

        /// <summary>
        /// Returns codes 1..11 in the order + - * / % &amp; | ^ &lt;&lt; &gt;&gt; ~, and 0 for any
        /// other text.
        /// </summary>
        private static byte FastArithmeticCode(string operation) {
            return operation == "+" ? (byte)1 : operation == "-" ? (byte)2 : operation == "*" ? (byte)3 : operation == "/" ? (byte)4 : operation == "%" ? (byte)5 : operation == "&" ? (byte)6 : operation == "|" ? (byte)7 : operation == "^" ? (byte)8 : operation == "<<" ? (byte)9 : operation == ">>" ? (byte)10 : operation == "~" ? (byte)11 : (byte)0;
        }

        /// <summary>
        /// Returns codes 1..6 in the order &lt; &gt; &lt;= &gt;= == !=, and 0 for any other text.
        /// </summary>
        private static byte FastConditionCode(string operation) {
            return operation == "<" ? (byte)1 : operation == ">" ? (byte)2 : operation == "<=" ? (byte)3 : operation == ">=" ? (byte)4 : operation == "==" ? (byte)5 : operation == "!=" ? (byte)6 : (byte)0;
        }

        /// <summary>
        /// Runs the try body in the caller's scope and catches only CbVmRuntimeException, so other
        /// exceptions pass through. The handler runs in a rented child scope where the name in
        /// node.Text holds the message as a string slot. That scope and its slot return to the
        /// pools even when the handler throws.
        /// </summary>
        private void ExecuteTryCatch(CbNode node, CbScope parent) {
            try {
                ExecuteStatement(node.Children[0], parent);
            } catch (CbVmRuntimeException exception) {
                CbScope scope = RentScope(parent);
                try {
                    scope.Values[node.Text] = RentSlot("string", CbValue.FromString(exception.Message));
                    ExecuteStatement(node.Children[1], scope);
                } finally {
                    ReleaseScope(scope);
                }
            }
        }

        /// <summary>
        /// Sets Parent explicitly because a pooled scope had its parent cleared on release; only a
        /// newly constructed scope receives parent through the constructor.
        /// </summary>
        private CbScope RentScope(CbScope parent) {
            CbScope scope = scopePool.Count > 0 ? scopePool.Pop() : new CbScope(parent);
            scope.Parent = parent;
            return scope;
        }

        /// <summary>
        /// The scope owns the slots in its Values, and each is released to the slot pool before the
        /// map is cleared. At most 64 scopes are kept, and any beyond that are dropped.
        /// </summary>
        private void ReleaseScope(CbScope scope) {
            foreach (CbSlot slot in scope.Values.Values) ReleaseSlot(slot);
            scope.Values.Clear();
            scope.Parent = null;
            if (scopePool.Count < 64) scopePool.Push(scope);
        }

        /// <summary>
        /// Generation is bumped on both rent and release, so each reuse of a slot object carries a
        /// different Generation from its previous use. The Int32 mirror is turned off so a pooled
        /// slot never brings back a stale fast value.
        /// </summary>
        private CbSlot RentSlot(string type, CbValue value) {
            CbSlot slot = slotPool.Count > 0 ? slotPool.Pop() : new CbSlot();
            slot.Generation += 1;
            slot.Type = type;
            slot.Value = value;
            slot.FastInt32Enabled = false;
            return slot;
        }

        /// <summary>
        /// Clears type and value; the pool keeps at most 256 slots and drops the rest.
        /// </summary>
        private void ReleaseSlot(CbSlot slot) {
            slot.Generation += 1;
            slot.Type = null;
            slot.Value = null;
            slot.FastInt32Enabled = false;
            if (slotPool.Count < 256) slotPool.Push(slot);
        }

        /// <summary>
        /// Newly created lists start with capacity 8.
        /// </summary>
        private List<CbValue> RentArgumentList() {
            return argumentListPool.Count > 0 ? argumentListPool.Pop() : new List<CbValue>(8);
        }

        /// <summary>
        /// Caches the answer on the node: a negative value means not yet computed, 1 means a direct
        /// child declares a variable, and 0 means none does. Only direct children are scanned, so
        /// declarations inside nested blocks do not count.
        /// </summary>
        private static bool BlockNeedsScope(CbNode block) {
            if (block.CachedScopeRequirement >= 0) return block.CachedScopeRequirement != 0;
            for (int i = 0; i < block.Children.Count; i++) {
                if (block.Children[i].Kind == CbNodeKind.VariableDeclaration) {
                    block.CachedScopeRequirement = 1;
                    return true;
                }
            }
            block.CachedScopeRequirement = 0;
            return false;
        }

        /// <summary>
        /// The list is cleared whether or not it is pooled, and at most 32 lists are kept.
        /// </summary>
        private void ReleaseArgumentList(List<CbValue> args) {
            args.Clear();
            if (argumentListPool.Count < 32) argumentListPool.Push(args);
        }

        /// <summary>
        /// Disposes every cached tagged index, empties the cache, and then clears
        /// CbNativeIndexBridge's cache as well.
        /// </summary>
        private void DisposeTaggedIndexes() {
            foreach (CbTaggedIndex index in taggedIndexCache.Values) index.Dispose();
            taggedIndexCache.Clear();
            CbNativeIndexBridge.ClearCache();
        }

        /// <summary>
        /// Empties all three pools. Pooled argument lists are also cleared and trimmed before the
        /// pool lets go of them.
        /// </summary>
        private void DropReusablePools() {
            scopePool.Clear();
            slotPool.Clear();
            foreach (List<CbValue> args in argumentListPool) {
                args.Clear();
                args.TrimExcess();
            }
            argumentListPool.Clear();
        }
    }
}
