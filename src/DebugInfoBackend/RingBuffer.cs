/*
 * Implements a fixed-capacity circular queue of strings: writes go in at _head, reads come out at
 * _tail, and _full separates a full buffer from an empty one when the two indexes are equal.
 * InitBuffer must run before any push, since it allocates the array and sets both indexes to 0.
 * PushData refuses to write when full, while PushDataOverwrite drops the oldest entry instead.
 * PushDataOverwrite, PushData and PullData lock one static mutex shared by every instance.
 */
using System;
using System.Threading;

namespace DebugInfoBackend
{
    public class RingBuffer
    {

        internal static string BUFFER_FULL_EXCEPTION_MESSAGE = "Buffer is full, please remove data to free Buffer space!";
        internal static string BUFFER_EMPTY_EXCEPTION_MESSAGE = "Buffer is empty";
        internal static string BUFFER_NOT_EMPTY_EXCEPTION_MESSAGE = "Tried to call InitBuffer on a Buffer that is not empty, please use ResetBuffer before calling InitBuffer.";

        /// <summary>
        /// Static, so all RingBuffer instances serialize on the same lock; a System.Threading.Mutex
        /// must be released by the thread that acquired it.
        /// </summary>
        private static Mutex mutex = new Mutex();

        private int _head;
        private int _capacity;
        /// <summary>
        /// Needed because head == tail means either empty or full; AdvanceHead sets it and
        /// AdvanceTail clears it.
        /// </summary>
        private bool _full;
        private String[] _data;
        private int _tail;

        public RingBuffer()
        {
            // Setting both to -1 makes isEmpty return true, which InitBuffer requires before its
            // first call.
            _head = -1;
            _tail = -1;
            _capacity = 0;
            _full = false;
        }

        public void InitBuffer(int capacity)
        {
            // Reinitialising is refused while entries are stored, so stored entries are not thrown
            // away by a second call.
            if (!isEmpty())
            {
                throw new InvalidOperationException(BUFFER_NOT_EMPTY_EXCEPTION_MESSAGE);
            }
            _data = new string[capacity];
            _capacity = _data.Length;
            ResetBuffer();
        }

        private void ResetBuffer()
        {
            _head = 0;
            _tail = 0;
            _full = false;
        }
        public void PushDataOverwrite(String data)
        {
            mutex.WaitOne();
            //Full buffer
            if (!_full)
            {
                PushDataToHead(data);
                AdvanceHead();
            }
            else
            {
                // When full, head equals tail, so this write replaces the oldest entry. Advancing
                // the tail clears _full, then advancing the head makes it equal to the tail again
                // and sets _full back.
                PushDataToHead(data);
                AdvanceTail();
                AdvanceHead();
            }
            mutex.ReleaseMutex();
        }

        public void PushData(String data)
        {
            mutex.WaitOne();
            //Full buffer
            if (!_full)
            {
                PushDataToHead(data);
                AdvanceHead();
            }
            else
            {
                // The mutex is released before throwing so later calls do not block on it.
                mutex.ReleaseMutex();
                throw new InvalidOperationException(BUFFER_FULL_EXCEPTION_MESSAGE);
            }
            mutex.ReleaseMutex();
        }

        private void AdvanceTail()
        {
            // Wraps from the last slot back to 0; any removal frees a slot, so _full is cleared.
            if (_tail == (_capacity - 1))
            {
                _tail = 0;
            }
            else
            {
                _tail++;
            }
            if (_full) { _full = false; }
        }

        private void AdvanceHead()
        {
            if (_head == _capacity - 1)
            {
                _head = 0;
            }
            else
            {
                _head = _head + 1;
            }
            // The head catching up with the tail after a write means every slot is occupied.
            if (_head == _tail)
            {
                _full = true;
            }
        }

        private void PushDataToHead(String data)
        {
            _data[_head] = data;
        }

        public String PullData()
        {
            mutex.WaitOne();
            if (isEmpty())
            {
                mutex.ReleaseMutex();
                throw new InvalidOperationException(BUFFER_EMPTY_EXCEPTION_MESSAGE);
            }

            // The slot keeps its string; it is only replaced by a later write.
            String data = _data[_tail];

            AdvanceTail();
            mutex.ReleaseMutex();
            return data;
        }


        /// <summary>
        /// Returns the oldest entry without removing it and without taking the mutex.
        /// </summary>
        public String FetchData()
        {
            if (isEmpty())
            {
                throw new InvalidOperationException(BUFFER_EMPTY_EXCEPTION_MESSAGE);
            }
            return _data[_tail];
        }

        public override string ToString()
        {
            string returnString = "";
            // Equal indexes also land in this branch: an empty buffer returns "", while a full one
            // is printed from the tail and wraps once. Example with capacity 4, tail 3 and head 1:
            // slots 3 and then 0 are printed, each followed by ';'.
            if (_head <= _tail)
            {
                if (isEmpty()) return "";
                // if the head is behind the tail it has wrapped around the front of the array
                // this means it has two blocks of data
                for (int i = _tail; i < _data.Length; i++)
                {
                    returnString += _data[i] + ";";
                }
                for (int j = 0; j < _head; j++)
                {
                    returnString += _data[j] + ";";
                }
            }
            else
            {
                // if the head is before the tail the data is in one contiguous block
                for (int j = _tail; j < _head; j++)
                {
                    returnString += _data[j] + ";";
                }
            }
            return returnString;
        }

        public bool isEmpty()
        {
            // The flag decides between empty and full when the indexes match; before InitBuffer
            // both indexes are -1 and _full is false, so the buffer counts as empty.
            return ((_head == _tail) && (_full == false));
        }

        public bool isFull()
        {
            return ((_head == _tail) && (_full == true));
        }

        public int getCapacity()
        {
            return _capacity;
        }



    }
}
