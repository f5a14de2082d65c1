// Stand-in replacement of Yarn Spinner's runtime, written for this build: the forms a script text can have.
namespace Yarn.Unity
{
    public enum NodeFormat
    {
        /// <summary>A JSON list of nodes: [{"title": "...", "body": "..."}, ...].</summary>
        JSON,
        /// <summary>Nodes as text: "title:" and other headers, "---", the body, "===".</summary>
        Text,
        /// <summary>One node's body alone; the node takes the file's name.</summary>
        SingleNodeText,
    }
}
