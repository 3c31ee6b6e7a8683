/*
 * A fixed-size ring of doubles with a running sum, giving a moving average over the last N
 * inserted values.
 */
namespace SolviTra.Core.Infrastructure.DataStructures
{
    public class MeanBuffer
    {
        /// <summary>
        /// The slot overwritten next. It wraps to 0 after the last slot.
        /// </summary>
        private int CurrentIndex { get; set; } = 0;
        private bool IsFirstInsertion { get; set; } = true;

        public MeanBuffer(int size)
        {
            Items = new double[size];
            Sum = default(double);
        }

        private double[] Items { get; }
        private double Sum { get; set; }
        /// <summary>
        /// Divides by capacity, not by insert count. This is correct from the first insert onward
        /// because that insert fills every slot.
        /// </summary>
        public double Mean { get => this.Sum / this.Items.Length; }

        public void Insert(double newItem)
        {
            // Infinite and NaN values are dropped and never enter the sum.
            if (double.IsInfinity(newItem) || double.IsNaN(newItem)) return;
            // Size 3, insert 6: the slots become [6,6,6], the sum is 18 and the mean is 6.
            if (this.IsFirstInsertion)
            {
                for (int i = 0; i < this.Items.Length; i++)
                {
                    this.Items[i] = newItem;
                }
                this.Sum = newItem * this.Items.Length;
                this.IsFirstInsertion = false;
            }
            else
            {
                // Swaps the oldest value for the new one in the sum. Inserting 3 next replaces
                // slot 1, so the sum becomes 15 and the mean 5.
                this.Sum -= this.Items[this.CurrentIndex];
                this.Items[this.CurrentIndex] = newItem;
                this.Sum += newItem;
            }
            this.CurrentIndex++;
            if (this.CurrentIndex >= this.Items.Length)
            {
                this.CurrentIndex = 0;
            }
        }

        /// <summary>
        /// Items keep their old values; the next insert overwrites all of them because the
        /// first-insertion flag is set again.
        /// </summary>
        public void Clear()
        {
            this.CurrentIndex = 0;
            this.Sum = 0;
            this.IsFirstInsertion = true;
        }
    }
}
