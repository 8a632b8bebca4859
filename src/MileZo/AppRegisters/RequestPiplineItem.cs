/*
 * Holds one pipeline registration: its name, the stage it runs in, its order within that stage,
 * and the builder action.
 */
using System;
using Microsoft.AspNetCore.Builder;

namespace MileZo.AppRegisters
{
    public class RequestPiplineItem
    {
        public string Name { get; set; }


        public RequestPipelineStage Stage { get; set; }


        public int StageOrder { get; set; } = 100;


        public Action<IApplicationBuilder> Action { get; set; }
    }
}
