/*
 * Running unit total; Add ignores zero or negative amounts, so Count never falls.
 */
using UnityEngine;
public class Cargo : MonoBehaviour
{
    public int Count { get; private set; }

    public void Add(int units)
    {
        if (units <= 0)
        {
            return;
        }

        Count += units;
    }
}
