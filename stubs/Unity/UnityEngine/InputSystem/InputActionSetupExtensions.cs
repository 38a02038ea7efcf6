// Stand-in for UnityEngine.InputSystem.InputActionSetupExtensions: building actions and bindings in code (AddAction, AddBinding, AddCompositeBinding(..).With, WithProcessor).
namespace UnityEngine.InputSystem
{
    public static class InputActionSetupExtensions
    {
        public static InputAction AddAction(this InputActionMap map, string name, InputActionType type = InputActionType.Value, string binding = null, string interactions = null, string processors = null, string groups = null, string expectedControlLayout = null)
        {
            // Duplicate names and enabled maps are accepted here, whereas Unity throws when the
            // name is already taken or the map is enabled.
            var a = new InputAction(name, type, binding, interactions, processors, expectedControlLayout) { actionMap = map };
            map.m_Actions.Add(a);
            return a;
        }

        public static BindingSyntax AddBinding(this InputAction action, string path, string interactions = null, string groups = null, string processors = null)
        {
            // Interactions and groups are dropped, so binding groups and interactions that Unity
            // would record have no effect here.
            action.m_Bindings.Add(new InputBinding { path = path, processors = processors, action = action.name });
            return new BindingSyntax(action, action.m_Bindings.Count - 1);
        }

        public static CompositeSyntax AddCompositeBinding(this InputAction action, string composite, string interactions = null, string processors = null)
        {
            action.m_Bindings.Add(new InputBinding { path = composite, isComposite = true, processors = processors, action = action.name });
            return new CompositeSyntax(action, action.m_Bindings.Count - 1);
        }

        public struct BindingSyntax
        {
            readonly InputAction action;
            readonly int index;
            internal BindingSyntax(InputAction action, int index) { this.action = action; this.index = index; }

            public BindingSyntax WithProcessor(string processor)
            {
                InputBinding b = action.m_Bindings[index];
                b.processors = string.IsNullOrEmpty(b.processors) ? processor : b.processors + ";" + processor;
                action.m_Bindings[index] = b;
                return this;
            }
        }

        public struct CompositeSyntax
        {
            readonly InputAction action;
            readonly int index;
            internal CompositeSyntax(InputAction action, int index) { this.action = action; this.index = index; }

            public CompositeSyntax With(string name, string binding, string groups = null, string processors = null)
            {
                int at = index + 1;
                while (at < action.m_Bindings.Count && action.m_Bindings[at].isPartOfComposite) at++;
                action.m_Bindings.Insert(at, new InputBinding { name = name, path = binding, processors = processors, isPartOfComposite = true, action = action.name });
                return this;
            }
        }
    }
}
