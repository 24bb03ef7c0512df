using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace PersistenceFramework {
    /// <summary>
    /// This Helper Class Sends model states for objects such as BookingDto when they
    /// are created updated or deleted.
    /// 
    /// It also Provides the mechanism to Subscribe to these events and Unsubscribe from
    /// model events for classes such as List Views that contain numerous models
    /// </summary>
    public static class NotifyModelStateChange
    {
        /// <summary>
        /// The model type names each subscriber is subscribed to, so the register counts each
        /// subscriber once and only a real subscriber is taken off it.
        /// </summary>
        private static readonly ConditionalWeakTable<object, HashSet<string>> _subscriptions = new ConditionalWeakTable<object, HashSet<string>>();

        /// <summary>
        /// Defines the Model State on this object
        /// </summary>
        public enum ModelState
        {
            Created,
            Updated,
            Deleted
        }

        /// <summary>
        /// Changes the State of the Model
        /// </summary>
        /// <param name="model">The BookingDto Model</param>
        /// <param name="state">The State of the Model</param>
        public static void Send(IModel model, ModelState state)
        {
            //check if anyone is listening either way - if not just ignore it
            if (!NotifyModelStateSubscriptionRegister.Current.IsRegistered(model.GetType().Name))
            {
                return;
            }

            MessagingCenter.Send<IModel, ModelState>(model, model.GetType().Name,state);
        }

        /// <summary>
        /// Defines the Delegate callback method to be invoked when
        /// a model's state changes
        /// </summary>
        /// <param name="state">The new state of the model</param>
        public delegate void Callback(object model, ModelState state);

        /// <summary>
        /// Subscribes callback methods to changes in 
        /// </summary>
        /// <param name="subscriber">The class that will handle the callback</param>
        /// <param name="modelType">The type of model we are listening for</param>
        /// <param name="callback">Callback method to be invoked when the model state changes</param>
        public static void Subscribe(object subscriber, Type modelType, Callback callback)
        {
            //add to register of when we are waiting on this
            if (_subscriptions.GetOrCreateValue(subscriber).Add(modelType.Name))
                NotifyModelStateSubscriptionRegister.Current.Register(modelType.Name);

            MessagingCenter.Subscribe<IModel,ModelState>(subscriber, modelType.Name, (sender,state) =>
            {
                try
                {
                    callback(sender, state);//ERROR Thrown - could be Item Card in message queue however has been closed, subscriber should unsubscribe OnDisappearing()
                }
                catch (Exception ex)
                {
                    //reported, not thrown: it may come from a subscriber disposed without unsubscribing,
                    //and the sender has already made its change
                    ExceptionService.SilentHandle(ex);
                }

            }, null);//null means not ask specific sender
        }

        /// <summary>
        /// UnSubscribes the subscriber from model state changes for the given type of model
        /// </summary>
        /// <param name="subscriber">The subscriber to remove from the chain</param>
        /// <param name="modelType">The type of model we are listening for</param>
        public static void Unsubscribe(object subscriber, Type modelType)
        {
            if (_subscriptions.GetOrCreateValue(subscriber).Remove(modelType.Name))
                NotifyModelStateSubscriptionRegister.Current.Unregister(modelType.Name);
            MessagingCenter.Unsubscribe<IModel,ModelState>(subscriber, modelType.Name);
        }

    }

}
