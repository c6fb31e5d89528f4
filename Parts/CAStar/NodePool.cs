/*
 * Recycles NodeItem objects for CAPathGrid. The first GetInstance call preallocates 30000 nodes.
 * Pop hands out a queued node, or a new one when the queue is empty. Push resets a node and queues
 * it again.
 */
using System.Collections.Generic;
using UnityEngine;
using CAStar;

namespace CAStar {
    public class NodePool
    {
        private static NodePool g_Instance;

        /// <summary>
        /// 节点队列
        /// </summary>
        Queue<NodeItem> queue = new Queue<NodeItem>(); // 不做过高预测,跑起来做限制

        public static NodePool GetInstance()
        {
            if (g_Instance == null)
            {
                g_Instance = new NodePool();
                for (int i = 0; i < 30000; i++)
                {
                    g_Instance.queue.Enqueue(new NodeItem());
                }
            }
            return g_Instance;
        }

        public NodeItem Pop()
        {
            if (queue.Count == 0)
            {
                return new NodeItem();//超出队列时,自动增加一个节点
            }
            else
            {
                return queue.Dequeue();
            }
        }

        public void Push(NodeItem node)
        {
            if (node != null) // 节点可以为空,比如直接macro in out
            {
                // Reset also clears the cached neighbour data, so a reused node keeps no links to
                // its old neighbours.
                node.Reset();
                queue.Enqueue(node);
            }
        }
    }
}
