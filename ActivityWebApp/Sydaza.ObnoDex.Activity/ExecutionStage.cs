/*
 * Copies one execution-stage data object into its start date, end date, executor link and a
 * display name; GetExecutionStages converts a whole child list, keeping its order.
 */
using System;
using Sydaza.ObnoDex.Runtime;

namespace Sydaza.ObnoDex.Activity
{
    public class ExecutionStage
    {
        public readonly DateTime StartDate;
        public readonly DateTime EndDate;
        public readonly DataObject Executor;
        public readonly string ExecutorName;

        public ExecutionStage(DataObject executionStage)
        {
            StartDate = ((DateTimeProperty)executionStage["StartDate"]).Value;
            // A missing end date is stored as DateTime.MinValue, which CreateExecutionStagesTable
            // shows as an empty cell.
            EndDate = ((DateTimeProperty) executionStage["EndDate"]).ValueDef(DateTime.MinValue);
            Executor = ((LinkProperty) executionStage["Executor"]).Value;
            // With no executor linked, a placeholder text is used instead of reading Name.
            if (Executor.IsNull)
                ExecutorName = "<исполнитель не задан>";
            else 
                ExecutorName = Executor["Name"].ToString();
        }

        public static ExecutionStage[] GetExecutionStages(DataObjectChildList executionStages)
        {
            ExecutionStage[] result = new ExecutionStage[executionStages.Count];
            for (int a = 0; a < result.Length; a++)
                result[a] = new ExecutionStage(executionStages[a]);
            return result;
        }
    }
}
