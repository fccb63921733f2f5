/*
 * Runs a VM for loop as a prepared frame loop. The condition, step and body are turned once into
 * delegates and action objects, and the loop then runs those directly. The fps profile enables
 * this, and so does the upcomingFpsLoop flag for later loops. Each start builds a
 * PreparedFastFpsPlan, kept per loop node, with a rented child scope that holds the slots body
 * declarations rent. If any part fails to build, the plan and its scope are released and the
 * caller runs the loop another way. The integer slots the loop writes run on native copies, which
 * are written back in a finally block.
 */
using System;
using System.Collections.Generic;

internal static partial class RalnoTorVmRuntime {
    private sealed partial class CbVm {
        // Set by time.nowUs: loops from then on try the prepared frame loop as the fps profile does.
        private bool upcomingFpsLoop;

        private void PrepareUpcomingFpsLoop() {
            upcomingFpsLoop = true;
        }

        /// <summary>
        /// Runs a for loop as a prepared frame loop when its condition, step and whole body build
        /// into fast actions. The integer slots it assigns run on native int copies between
        /// PrepareFastFpsIntegerSlots and CommitFastFpsIntegerSlots. The plan is built again each
        /// time the loop starts, because the loop's own slots are new each time.
        /// </summary>
        private bool TryExecutePreparedFpsLoop(CbNode node, CbScope scope) {
            // A false return here tells the caller to run the loop another way; nothing has been
            // built or rented yet.
            if (!profile.Fps && !upcomingFpsLoop) return false;
            PreparedFastFpsPlan plan;
            // A plan left by an earlier start of this same node is released first. That returns
            // its scope and clears its actions, because its slots belong to the earlier run.
            if (preparedFpsPlans.TryGetValue(node, out plan)) ReleasePreparedFastFpsPlan(plan);
            // The body gets its own rented scope under the loop's scope, so declarations inside
            // the body rent slots there. The condition and step are built against the outer scope
            // instead.
            plan = new PreparedFastFpsPlan { Scope = RentScope(scope) };
            preparedFpsPlans[node] = plan;
            // Children 1, 2 and 3 are the condition, step and body; child 0 is not built here. A
            // failure in any part makes the whole loop fall back. The half-built plan is then
            // released and removed, so no stale scope stays in preparedFpsPlans.
            if (!TryBuildFastFpsCondition(node.Children[1], scope, out plan.Condition) || !TryBuildFastAssignment(node.Children[2], scope, out plan.Update) || !TryBuildFastFpsActions(node.Children[3], plan.Scope, plan.Actions)) {
                ReleasePreparedFastFpsPlan(plan);
                preparedFpsPlans.Remove(node);
                return false;
            }
            // Switches the integer slots written by the step and actions to their native int
            // copies. The returned set is what the finally block writes back.
            HashSet<CbSlot> slots = PrepareFastFpsIntegerSlots(plan.Update, plan.Actions);
            try {
                // Counts passes against loopIterationLimit, so a runaway frame loop ends with the
                // VM's loop-limit error.
                long guard = 0;
                // The condition is checked before the first pass, so a false start runs the body
                // zero times. The step runs after each body pass and before the next check.
                for (; plan.Condition(); plan.Update.Execute()) {
                    if (++guard > loopIterationLimit) throw LoopLimitExceeded();
                    // The memory limit is checked once per frame, before that frame's actions run.
                    CheckMemoryLimit("frame loop", false);
                    for (int i = 0; i < plan.Actions.Count; i++) plan.Actions[i].Execute();
                }
            } finally {
                // Runs even when an action or the limit check throws, so the native int copies
                // reach their slots before the error leaves the loop.
                CommitFastFpsIntegerSlots(slots);
            }
            // The plan stays in preparedFpsPlans after the loop ends; the next start of this node
            // releases it at the top.
            return true;
        }

        private void ReleasePreparedFastFpsPlan(PreparedFastFpsPlan plan) {
            // Nulling Scope after the release makes a second release of the same plan skip the
            // scope.
            if (plan.Scope != null) ReleaseScope(plan.Scope);
            plan.Scope = null;
            plan.Actions.Clear();
        }

        /// <summary>
        /// A frame loop condition is an integer comparison, should_close(), or !, &amp;&amp; and ||
        /// of those.
        /// </summary>
        private bool TryBuildFastFpsCondition(CbNode node, CbScope scope, out Func<bool> condition) {
            condition = null;
            FastIntegerCondition comparison;
            Func<bool> left, right;
            // A bool literal is read once at build time and captured as a constant.
            if (node.Kind == CbNodeKind.Literal && node.Extra == "bool") {
                bool value = node.Text == "true";
                condition = () => value;
            } else if (node.Kind == CbNodeKind.Call && node.Text == "should_close" && node.Children.Count == 0) {
                // Binds straight to the UI's ShouldClose, so each check asks the window afresh.
                condition = ui.ShouldClose;
            } else if (node.Kind == CbNodeKind.Unary && node.Text == "!" && TryBuildFastFpsCondition(node.Children[0], scope, out left)) {
                // Sub-conditions are built recursively. If any part fails, condition stays null
                // and the whole build fails.
                condition = () => !left();
            } else if (node.Kind == CbNodeKind.Binary && (node.Text == "&&" || node.Text == "||") && TryBuildFastFpsCondition(node.Children[0], scope, out left) && TryBuildFastFpsCondition(node.Children[1], scope, out right)) {
                // The delegates keep C# short-circuiting: the right side runs only when the left
                // one does not decide the result.
                if (node.Text == "&&") condition = () => left() && right();
                else condition = () => left() || right();
            } else if (TryBuildFastCondition(node, scope, out comparison)) {
                condition = comparison.Evaluate;
            }
            return condition != null;
        }

        private bool TryBuildFastFpsActions(CbNode node, CbScope scope, List<FastFpsAction> actions) {
            // A body that is not a block is a single statement and is built as one action.
            if (node.Kind != CbNodeKind.Block) return TryBuildFastFpsAction(node, scope, actions);
            for (int i = 0; i < node.Children.Count; i++) {
                // The first statement that cannot be built aborts the body. Actions already added
                // stay in the list; for the top-level plan, ReleasePreparedFastFpsPlan clears
                // them.
                if (!TryBuildFastFpsAction(node.Children[i], scope, actions)) return false;
            }
            return true;
        }

        private bool TryBuildFastFpsAction(CbNode node, CbScope scope, List<FastFpsAction> actions) {
            FastFpsAction action;
            // Nested blocks flatten into the same action list and the same scope; they get no
            // scope of their own.
            if (node.Kind == CbNodeKind.Block) return TryBuildFastFpsActions(node, scope, actions);
            if (node.Kind == CbNodeKind.VariableDeclaration) {
                FastIntegerAssignment declaration;
                // A declaration becomes a plain assignment action whose target slot is rented now,
                // at build time.
                if (!TryBuildFastFpsDeclaration(node, scope, out declaration)) return false;
                actions.Add(new FastFpsAssignmentAction { Assignment = declaration });
                return true;
            }
            if (node.Kind == CbNodeKind.For) {
                // A nested for loop becomes one action that runs its own initializer, condition,
                // step and body each time it executes.
                FastFpsForAction loop = new FastFpsForAction { Vm = this };
                CbNode init = node.Children[0];
                // The initializer may be an integer declaration, which rents its slot in the
                // current scope, or an assignment statement.
                bool initialized = init.Kind == CbNodeKind.VariableDeclaration
                    ? TryBuildFastFpsDeclaration(init, scope, out loop.Initialize)
                    : TryBuildFastStatementAssignment(init, scope, out loop.Initialize);
                // Unlike the outer loop, a nested condition must be a plain integer comparison;
                // should_close(), !, && and || are not accepted. The nested body shares the
                // current scope.
                if (!initialized || !TryBuildFastCondition(node.Children[1], scope, out loop.Condition) || !TryBuildFastAssignment(node.Children[2], scope, out loop.Update) || !TryBuildFastFpsActions(node.Children[3], scope, loop.Body)) return false;
                actions.Add(loop);
                return true;
            }
            // Apart from blocks, declarations and for loops, only a one-expression statement that
            // is an assignment or a call can be built. Any other statement makes the build fail.
            if (node.Kind != CbNodeKind.ExpressionStatement || node.Children.Count != 1) return false;
            CbNode expression = node.Children[0];
            if (expression.Kind == CbNodeKind.Assign) {
                FastIntegerAssignment assignment;
                if (!TryBuildFastAssignment(expression, scope, out assignment)) return false;
                actions.Add(new FastFpsAssignmentAction { Assignment = assignment });
                return true;
            }
            if (expression.Kind != CbNodeKind.Call) return false;
            // Calls that TryBuildFastFpsCall recognises are tried first; it produces the opcode
            // actions.
            if (TryBuildFastFpsCall(expression, scope, out action)) {
                actions.Add(action);
                return true;
            }
            string name = expression.Text;
            FastIntegerExpression[] args;
            // All three names set the background from one colour argument. The name is captured so
            // that FastRgb reports the right built-in in its error.
            if ((name == "clear" || name == "set_background_color" || name == "CB-Render.scene_begin") && TryBuildFastFpsArguments(expression, scope, 1, out args)) {
                actions.Add(FastFpsWork(() => ui.SetBackground(FastRgb(args[0], name))));
                return true;
            }
            return false;
        }

        /// <summary>
        /// A declaration of an integer type inside a frame loop gets its slot when the plan is
        /// built; each run of the statement then assigns it.
        /// </summary>
        private bool TryBuildFastFpsDeclaration(CbNode node, CbScope scope, out FastIntegerAssignment assignment) {
            // The slot is rented only after both the type and the value expression are accepted,
            // so a failed build leaves the scope unchanged.
            assignment = null;
            FastIntegerExpression value;
            if (!IsFastIntegerType(node.Extra) || !TryBuildFastIntegerExpression(node.Children[0], scope, out value)) return false;
            CbSlot old;
            // If the name is already in this scope, its old slot is released before the new slot
            // takes the name.
            if (scope.Values.TryGetValue(node.Text, out old)) ReleaseSlot(old);
            // The slot starts at integer 0. The assignment built below sets its real value each
            // time the statement runs.
            CbSlot slot = RentSlot(node.Extra, CbValue.FromInteger(0));
            scope.Values[node.Text] = slot;
            assignment = new FastIntegerAssignment { Target = slot, Value = value };
            return true;
        }

        /// <summary>
        /// Holds everything one start of a frame loop needs. Scope is rented and must be released.
        /// Condition and Update read and write slots of the loop's outer scope.
        /// </summary>
        private sealed class PreparedFastFpsPlan {
            internal CbScope Scope;
            internal Func<bool> Condition;
            internal FastIntegerAssignment Update;
            internal readonly List<FastFpsAction> Actions = new List<FastFpsAction>();
        }

        private sealed class FastFpsAssignmentAction : FastFpsAction {
            internal FastIntegerAssignment Assignment;

            internal override void Execute() {
                Assignment.Execute();
            }
        }

        private sealed class FastFpsForAction : FastFpsAction {
            internal CbVm Vm;
            internal FastIntegerAssignment Initialize;
            internal FastIntegerCondition Condition;
            internal FastIntegerAssignment Update;
            internal readonly List<FastFpsAction> Body = new List<FastFpsAction>();

            internal override void Execute() {
                // The guard is reset each time this action runs, so a nested loop may make up to
                // loopIterationLimit passes in every outer frame.
                long guard = 0;
                // The initializer runs again each time the action executes, so the nested loop
                // restarts from its first value every frame.
                for (Initialize.Execute(); Condition.Evaluate(); Update.Execute()) {
                    if (++guard > Vm.loopIterationLimit) throw Vm.LoopLimitExceeded();
                    for (int i = 0; i < Body.Count; i++) Body[i].Execute();
                }
            }
        }

        /// <summary>
        /// Opcodes 1-14 of TryBuildFastFpsCall, with the bounds and messages of the same built-ins
        /// in CallBuiltin.
        /// </summary>
        private sealed partial class FastFpsCallAction {
            /// <summary>
            /// Set for the uncapped profile. The count limits then become int.MaxValue, leaving
            /// only the lower bound to check.
            /// </summary>
            internal bool Uncapped;

            /// <summary>
            /// For example, when guarded, CountMaximum(4096) gives 4096, so a grid's columns must
            /// lie in 0 to 4096; when uncapped it gives int.MaxValue.
            /// </summary>
            private int CountMaximum(int guardedMaximum) {
                return Uncapped ? int.MaxValue : guardedMaximum;
            }

            internal override void Execute() {
                // The opcode is fixed at build time. Arguments are evaluated left to right, and
                // each one is checked by FastScreenInt, FastBoundedInt or FastRgb with the
                // built-in's name in its message.
                switch (Opcode) {
                case 1: Ui.HandleEvents(); return;
                case 2: Ui.SwapBuffersFast(); return;
                case 3: Ui.DrawRect(FastScreenInt(Args[0], "draw_rect x"), FastScreenInt(Args[1], "draw_rect y"), FastScreenInt(Args[2], "draw_rect width"), FastScreenInt(Args[3], "draw_rect height"), FastRgb(Args[4], "draw_rect")); return;
                case 4: Ui.DrawLine(FastScreenInt(Args[0], "draw_line x1"), FastScreenInt(Args[1], "draw_line y1"), FastScreenInt(Args[2], "draw_line x2"), FastScreenInt(Args[3], "draw_line y2"), FastRgb(Args[4], "draw_line"), FastBoundedInt(Args[5], "draw_line width", 1, 512)); return;
                case 5: Ui.DrawCircle(FastScreenInt(Args[0], "draw_circle x"), FastScreenInt(Args[1], "draw_circle y"), FastScreenInt(Args[2], "draw_circle diameter"), FastRgb(Args[3], "draw_circle")); return;
                case 6: Ui.DrawText(FastScreenInt(Args[0], "draw_text x"), FastScreenInt(Args[1], "draw_text y"), Text, FastRgb(Args[2], "draw_text"), FastBoundedInt(Args[3], "draw_text font size", 1, 512)); return;
                case 7: Ui.DrawGrid(FastScreenInt(Args[0], "CB-Render.grid x"), FastScreenInt(Args[1], "CB-Render.grid y"), FastBoundedInt(Args[2], "CB-Render.grid columns", 0, CountMaximum(4096)), FastBoundedInt(Args[3], "CB-Render.grid rows", 0, CountMaximum(4096)), FastScreenInt(Args[4], "CB-Render.grid cell width"), FastScreenInt(Args[5], "CB-Render.grid cell height"), FastRgb(Args[6], "CB-Render.grid")); return;
                case 8: Ui.DrawStarfield(FastBoundedInt(Args[0], "CB-Render.starfield count", 0, CountMaximum(10000)), FastScreenInt(Args[1], "CB-Render.starfield frame"), FastRgb(Args[2], "CB-Render.starfield")); return;
                case 9: Ui.DrawParticles(FastBoundedInt(Args[0], "CB-Render.particles count", 0, CountMaximum(10000)), FastScreenInt(Args[1], "CB-Render.particles frame"), FastRgb(Args[2], "CB-Render.particles"), FastRgb(Args[3], "CB-Render.particles")); return;
                case 10: Ui.DrawCube(FastScreenInt(Args[0], "CB-Render.cube center x"), FastScreenInt(Args[1], "CB-Render.cube center y"), FastScreenInt(Args[2], "CB-Render.cube size"), FastScreenInt(Args[3], "CB-Render.cube angle"), FastRgb(Args[4], "CB-Render.cube"), FastBoundedInt(Args[5], "CB-Render.cube width", 1, 512)); return;
                // cube_field uses its own upper bound when uncapped instead of CountMaximum, and
                // 256 when guarded.
                case 11: Ui.DrawCubeField(FastBoundedInt(Args[0], "CB-Render.cube_field count", 0, Uncapped ? 178956970 : 256), FastScreenInt(Args[1], "CB-Render.cube_field frame"), FastRgb(Args[2], "CB-Render.cube_field")); return;
                case 12: Ui.DrawPhysicsSwarm(FastBoundedInt(Args[0], "CB-Physics.swarm count", 0, CountMaximum(10000)), FastScreenInt(Args[1], "CB-Physics.swarm frame"), FastRgb(Args[2], "CB-Physics.swarm")); return;
                case 13: Ui.DrawRectField(FastBoundedInt(Args[0], "CB-Render.rect_field count", 0, CountMaximum(10000)), FastScreenInt(Args[1], "CB-Render.rect_field frame"), FastRgb(Args[2], "CB-Render.rect_field"), FastRgb(Args[3], "CB-Render.rect_field")); return;
                case 14: Ui.DrawTilemap(FastScreenInt(Args[0], "CB-Render.tilemap x"), FastScreenInt(Args[1], "CB-Render.tilemap y"), FastBoundedInt(Args[2], "CB-Render.tilemap columns", 0, CountMaximum(4096)), FastBoundedInt(Args[3], "CB-Render.tilemap rows", 0, CountMaximum(4096)), FastScreenInt(Args[4], "CB-Render.tilemap cell width"), FastScreenInt(Args[5], "CB-Render.tilemap cell height"), FastRgb(Args[6], "CB-Render.tilemap"), FastRgb(Args[7], "CB-Render.tilemap")); return;
                // An opcode outside 1 to 14 becomes a runtime error that names the opcode.
                default: throw new CbVmRuntimeException("Unknown fast frame call " + Opcode.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".");
                }
            }
        }
    }
}
