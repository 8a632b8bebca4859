/*
 * Stores pipeline registrations by unique name, each with a builder action, a stage and an order
 * within that stage.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Builder;

namespace MileZo.AppRegisters
{
    public class RequestPiplineCollection : Dictionary<string, RequestPiplineItem>
    {
        public void Register(Action<IApplicationBuilder> action)
        {
            // A new GUID string as the name keeps unnamed registrations from colliding; they go to
            // BeforeRouting with order 100.
            Register(Guid.NewGuid().ToString(), RequestPipelineStage.BeforeRouting, action);
        }


        public void Register(string name, RequestPipelineStage stage, Action<IApplicationBuilder> action, int stageOrder = 100)
        {
            // TryAdd returns false for a duplicate name, so the first item is kept and an
            // exception is thrown.
            if (!TryAdd(name, new RequestPiplineItem { Name = name, Action = action, Stage = stage, StageOrder = stageOrder }))
            {
                throw new Exception($"已经存在名称为{name}的配置项");
            }
        }
    }
}
